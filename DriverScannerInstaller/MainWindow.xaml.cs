/*
 * Installs an app for the current user from executables embedded in this assembly, all triggered
 * by one button click. Install_Click clears and recreates a folder under local app data. It then
 * streams two embedded executables into that folder through ExtractResourceAsync, which moves the
 * shared progress bar across a given percentage band. Next it creates desktop and Start menu
 * shortcuts and writes an uninstall entry under HKCU. On success the same button is rewired to
 * launch the installed exe; on failure it becomes a retry that reruns the whole sequence. The
 * shortcut and registry steps swallow their own errors, so only directory and extraction failures
 * reach the error dialog.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;

namespace DriverScannerInstaller
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button first keeps a second click from starting a parallel install
            // while the awaits below yield to the UI thread.
            InstallButton.IsEnabled = false;
            InstallButton.Content = "INSTALLING...";

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string installDir = Path.Combine(localAppData, "RenvaNor", "DriverScanner");
            string exePath = Path.Combine(installDir, "DriverScannerApp.exe");
            string uninstallerPath = Path.Combine(installDir, "Uninstaller.exe");

            StatusText.Text = "Extracting files...";

            try
            {
                // 1. Prepare Directory
                if (Directory.Exists(installDir))
                {
                    // A failed delete, such as a file still in use, is ignored; any leftover files
                    // are overwritten later because extraction opens them with FileMode.Create.
                    try { Directory.Delete(installDir, true); } catch { }
                }
                Directory.CreateDirectory(installDir);

                // 2. Extract Embedded Resources (Main App + Uninstaller)
                var assembly = Assembly.GetExecutingAssembly();
                
                // Extract Main App (0% to 90%)
                await ExtractResourceAsync(assembly, "DriverScannerInstaller.DriverScannerApp.exe", exePath, InstallProgress, 0, 90);
                
                // Extract Uninstaller (90% to 100%)
                await ExtractResourceAsync(assembly, "DriverScannerInstaller.Uninstaller.exe", uninstallerPath, InstallProgress, 90, 100);

                // 3. Create Shortcuts
                StatusText.Text = "Creating shortcuts...";
                // The half-second pause only lets the status text show; no later step depends on
                // it.
                await Task.Delay(500);

                // Desktop Shortcut
                CreateShortcut(exePath, "RM Drivers Pro", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                // Start Menu
                CreateShortcut(exePath, "RM Drivers Pro", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));

                // 4. Register Uninstaller in Windows
                RegisterUninstaller(installDir, exePath, uninstallerPath);

                StatusText.Text = "Installation Complete!";
                // Forces the bar to 100 in case extraction left it short, for example when a
                // zero-length resource never enters the read loop.
                InstallProgress.Value = 100;
                
                InstallButton.Content = "LAUNCH";
                InstallButton.IsEnabled = true;
                InstallButton.Background = System.Windows.Media.Brushes.Green;
                // Removing the install handler before adding the launch handler means a later
                // click only launches; without it both handlers would fire.
                InstallButton.Click -= Install_Click;
                InstallButton.Click += (s, args) => {
                    Process.Start(exePath);
                    System.Windows.Application.Current.Shutdown();
                };
                
                MessageBox.Show("Installation Successful! RM Drivers Pro is ready.", "RM Drivers Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Installation Failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error occurred.";
                InstallButton.IsEnabled = true;
                // Install_Click stays attached, so RETRY reruns everything, starting with deleting
                // the install directory again.
                InstallButton.Content = "RETRY";
            }
        }

        /// <summary>
        /// Copies one manifest resource to disk in 80 KB chunks and maps the bytes copied onto the
        /// bar's band from startPct to endPct. For example, with 90 and 100, being halfway through
        /// the file gives 90 + 0.5 × 10 = 95.
        /// </summary>
        private async Task ExtractResourceAsync(Assembly assembly, string resourceName, string outputPath, System.Windows.Controls.ProgressBar progressBar, double startPct, double endPct)
        {
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                // Throwing here sends a missing resource to the caller's catch, which reports it
                // and offers a retry.
                if (stream == null) throw new Exception("Resource not found: " + resourceName);

                using (FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[81920];
                    long totalBytes = stream.Length;
                    long totalRead = 0;
                    int read;
                    double range = endPct - startPct;

                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        
                        // Update Progress
                        double fileProgress = (double)totalRead / totalBytes;
                        // Setting the control directly works because the awaits resume on the UI
                        // thread that started the click handler.
                        progressBar.Value = startPct + (fileProgress * range);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the Add/Remove Programs entry under a fixed key, so running the installer again
        /// overwrites the same values rather than adding a second entry. Any registry error is
        /// swallowed, and the install still reports success.
        /// </summary>
        private void RegisterUninstaller(string installDir, string exePath, string uninstallerPath)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RM Drivers Pro"))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "RM Drivers Pro");
                        key.SetValue("DisplayIcon", exePath);
                        key.SetValue("UninstallString", uninstallerPath);
                        key.SetValue("Publisher", "RenvaNor");
                        key.SetValue("DisplayVersion", "1.0.0");
                        // Setting NoModify and NoRepair to 1 marks the entry as having no modify
                        // or repair option.
                        key.SetValue("NoModify", 1);
                        key.SetValue("NoRepair", 1);
                    }
                }
            }
            catch { }
        }

        private void CreateShortcut(string targetPath, string linkName, string location)
        {
            try
            {
                string shortcutPath = Path.Combine(location, linkName + ".lnk");
                
                // Use WScript for reliable shortcut creation without external dependencies
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                // When the WScript.Shell ProgID is not registered, no shortcut is made and no
                // error is raised.
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.Description = "Launch RM Drivers Pro";
                    // The ",0" suffix selects the first icon stored in the executable.
                    shortcut.IconLocation = targetPath + ",0"; // Use icon from exe
                    shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                    shortcut.Save();
                }
            }
            catch { }
        }
    }
}
