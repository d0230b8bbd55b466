using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DriverScannerUninstaller
{
    /// <summary>
    /// Undoes what the installer's Install_Click put in place: both shortcuts, the uninstall entry
    /// and the install folder. It shows no window.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string installDir = Path.Combine(localAppData, "RenvaNor", "DriverScanner");

            // 1. Remove Shortcuts
            DeleteShortcut("RM Drivers Pro", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            DeleteShortcut("RM Drivers Pro", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));

            // 2. Remove the uninstall entry
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RM Drivers Pro", false);
            }
            catch { }

            // 3. Remove the install folder
            try
            {
                if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
            }
            catch
            {
                // This program runs from the install folder and Windows does not let it delete its
                // own file, so a hidden command waits a moment and removes the folder after it exits.
                try
                {
                    Process.Start(new ProcessStartInfo {
                        FileName = "cmd.exe",
                        Arguments = $"/c ping localhost -n 3 > nul & rmdir /s /q \"{installDir}\"",
                        WorkingDirectory = Path.GetTempPath(),
                        UseShellExecute = false, CreateNoWindow = true
                    });
                }
                catch { }
            }
        }

        private static void DeleteShortcut(string linkName, string location)
        {
            try
            {
                string shortcutPath = Path.Combine(location, linkName + ".lnk");
                if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
            }
            catch { }
        }
    }
}
