/*
 * Checks the built installer and uninstaller assemblies. The installer must carry the app and the
 * uninstaller as 64-bit Windows GUI executables. Off Windows, the uninstaller is also run under a
 * temporary HOME, and it must remove the install folder and the shortcut left there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using Xunit;

namespace DriverScanner.Tests
{
    public class InstallerTests
    {
        // Paths of the built installer and uninstaller, recorded by the test project file.
        private static string BuiltAssembly(string key) =>
            Path.GetFullPath(typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);

        [Fact]
        public void Installer_EmbedsAppAndUninstallerAsWindowsPrograms()
        {
            var installer = Assembly.LoadFile(BuiltAssembly("InstallerAssembly"));

            // If a name is missing, GetManifestResourceStream returns null and the NotNull check
            // fails.
            foreach (string resourceName in new[] { "DriverScannerInstaller.DriverScannerApp.exe", "DriverScannerInstaller.Uninstaller.exe" })
            {
                using var stream = installer.GetManifestResourceStream(resourceName);
                Assert.NotNull(stream);
                using var executable = new PEReader(stream);
                // PEReader reads only the headers, so the embedded programs are checked without
                // being run.
                Assert.Equal(Machine.Amd64, executable.PEHeaders.CoffHeader.Machine);
                Assert.Equal(Subsystem.WindowsGui, executable.PEHeaders.PEHeader!.Subsystem);
            }
        }

        [Fact]
        public void Uninstaller_RemovesInstallFolderAndDesktopShortcut()
        {
            // On Windows the user's folders do not follow HOME: the run would remove a real install.
            if (OperatingSystem.IsWindows()) return;

            // A home holding what the installer leaves: the per-user install folder and a shortcut.
            string home = Directory.CreateTempSubdirectory().FullName;
            // With HOME set and XDG_DATA_HOME removed, .NET resolves LocalApplicationData to
            // HOME/.local/share and the desktop folder to HOME/Desktop, which are the folders the
            // uninstaller looks in.
            string installDir = Path.Combine(home, ".local", "share", "RenvaNor", "DriverScanner");
            string shortcut = Path.Combine(home, "Desktop", "RM Drivers Pro.lnk");
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
            File.WriteAllText(Path.Combine(installDir, "DriverScannerApp.exe"), "app");
            File.WriteAllText(shortcut, "link");

            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = home };
            start.ArgumentList.Add(BuiltAssembly("UninstallerAssembly"));
            start.Environment["HOME"] = home;
            // XDG_CONFIG_HOME is removed so that the desktop folder is not taken from the real
            // user's XDG settings.
            start.Environment.Remove("XDG_DATA_HOME");
            start.Environment.Remove("XDG_CONFIG_HOME");
            using var uninstaller = Process.Start(start)!;
            // Sixty seconds leaves room for the runtime to start; a false result means the process
            // is still running.
            Assert.True(uninstaller.WaitForExit(60000));

            // The registry step fails off Windows, but the uninstaller catches that failure, so a
            // zero exit code and both removals are expected.
            Assert.Equal(0, uninstaller.ExitCode);
            Assert.False(Directory.Exists(installDir));
            Assert.False(File.Exists(shortcut));
        }
    }
}
