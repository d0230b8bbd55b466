/*
 * Code-behind for the main window of a driver-scanning dashboard, holding one instance of each
 * helper service for the window's lifetime. The scan button runs a cosmetic percentage counter
 * alongside a background driver scan, then turns the results into counts and per-category health
 * percentages that drive bar and tick-mark animations. The grid's ItemsSource, a list of
 * DriverInfo, is the shared state that export, statistics, update checks and cell copying all
 * read. Restore point, backup and install actions follow one pattern: show the overlay, await the
 * utility, hide it, log, then report the returned text. Almost every user action is recorded
 * through the logging service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DriverScannerApp.Services;

namespace DriverScannerApp
{
    public partial class MainWindow : Window
    {
        private readonly DriverService _driverService;
        private readonly SystemUtility _systemUtility;
        /// <summary>
        /// Nullable and not readonly because construction can fail; every later use either checks
        /// for null or uses the null-conditional operator.
        /// </summary>
        private HardwareService? _hardwareService;
        /// <summary>
        /// Receives the processor id once at construction, so a failed id lookup leaves "UnknownID"
        /// in place for the whole session.
        /// </summary>
        private readonly GeminiService _geminiService;
        private readonly LoggingService _loggingService;
        private readonly SubscriptionService _subscriptionService;

        public MainWindow()
        {
            InitializeComponent();
            _driverService = new DriverService();
            _systemUtility = new SystemUtility();
            
            // If construction throws, the message is shown and the service stays null, so the
            // processor id stays "UnknownID" and the hardware list stays empty.
            try {
                _hardwareService = new HardwareService();
            } catch (Exception ex) {
                 MessageBox.Show("Failed to init hardware service: " + ex.Message);
                 _hardwareService = null;
            }
            
            // Fallback id, kept both when the hardware service is null and when GetProcessorId
            // throws; that second failure is swallowed without any message.
            string processorId = "UnknownID";
            try {
                if (_hardwareService != null)
                {
                    processorId = _hardwareService.GetProcessorId();
                }
            } catch (Exception) { }

            // Must run after the processor id lookup above, because the id is fixed at
            // construction.
            _geminiService = new GeminiService(processorId); // Pass Processor ID to Gemini
            _loggingService = new LoggingService(); // Initialize Logging Service
            _subscriptionService = new SubscriptionService();
            
            // Initial Load
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// The base call, which raises Closed, runs only after the awaited log write has finished.
        /// </summary>
        protected override async void OnClosed(EventArgs e)
        {
            if (_loggingService != null)
            {
                await _loggingService.LogActionAsync("App Closed", "User closed the application", "Session Ended");
            }
            base.OnClosed(e);
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the hardware query on a pool thread so the window stays responsive; with a null
            // service the lambda yields null and the hardware list simply shows nothing.
            Dictionary<string, string>? hardwareInfo = await Task.Run(() => _hardwareService?.GetHardwareInfo());
            HardwareList.ItemsSource = hardwareInfo;

            // Log App Start
            await _loggingService.LogActionAsync("App Started", "Application launched", "Session Started");
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text.Trim();
            // The trimmed text is passed on as is, so an empty box still reaches LoginAsync.
            var result = await _subscriptionService.LoginAsync(email);

            await _loggingService.LogActionAsync("Sign In", $"Sign in as {email}", $"Status: {result.Status}");
            // Shows the status, message and remaining days from the result in one line, after the
            // attempt has been logged.
            SubscriptionText.Text = $"{result.Status}: {result.Message} ({result.DaysLeft} days left)";
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Show Scanning State
            DashboardInitialState.Visibility = Visibility.Collapsed;
            DashboardResultsState.Visibility = Visibility.Collapsed;
            DashboardScanningState.Visibility = Visibility.Visible;
            
            // Disable details tab during scan
            DriverDetailsTab.IsEnabled = false;
            
            // Run simulation and actual scan in parallel
            var simTask = SimulateScanProgressAsync();
            // The grid's overlay is suppressed here because the dashboard's own scanning panel is
            // already visible.
            var scanTask = ScanDriversAsync(showOverlay: false);
            
            // Waits for both tasks, so the scanning panel stays up for at least the counter's full
            // run even when the real scan finishes first.
            await Task.WhenAll(simTask, scanTask);
            
            // Switch to Results
            DashboardScanningState.Visibility = Visibility.Collapsed;
            DashboardResultsState.Visibility = Visibility.Visible;
            
            // Enable details tab after scan
            DriverDetailsTab.IsEnabled = true;
            
            // Update Stats
             if (DriversGrid.ItemsSource is List<Models.DriverInfo> drivers)
             {
                 // Reached only when the grid holds a List<DriverInfo>; after a failed scan
                 // ItemsSource stays null, so the previously shown counts and bars are left
                 // untouched.
                 await UpdateDashboardStatsAsync(drivers);
             }
        }

        private async Task SimulateScanProgressAsync()
        {
            // Fixed milestones, not real progress; they have no link to the scan's actual state.
            int[] steps = { 10, 26, 45, 67, 89, 94, 98, 100 };
            foreach (var step in steps)
            {
                ScanPercentageText.Text = $"{step}%";
                // Next's upper bound is exclusive, so each step waits 300 to 799 ms, making the
                // eight steps last roughly 2.4 to 6.4 seconds in total.
                await Task.Delay(new Random().Next(300, 800)); // Random delay for realism
            }
        }

        private async Task UpdateDashboardStatsAsync(List<Models.DriverInfo> drivers)
        {
            // Calculate stats
            int installedCount = drivers.Count(d => d.Status == "OK" || d.Status == "Up to Date");
            // Statuses are compared as exact, case-sensitive strings, so any other spelling falls
            // into none of these counts.
            int missingCount = drivers.Count(d => d.Status == "Missing");
            int errorCount = drivers.Count(d => d.Status == "Error");
            // Counts drivers whose checked latest version equals the installed one; "NA" is
            // excluded so it can never count as a match.
            int updatedCount = drivers.Count(d => d.LatestVersion != "NA" && d.LatestVersion == d.DriverVersion);

            // Update Text
            CountInstalled.Text = installedCount.ToString();
            CountUpdated.Text = updatedCount.ToString();
            CountError.Text = errorCount.ToString();
            // Active means everything not Missing or Error; for example, 50 drivers with 2 missing
            // and 1 error show 47.
            CountActive.Text = (drivers.Count - missingCount - errorCount).ToString();

            // Category Percentages
            double graphicsHealth = GetCategoryHealth(drivers, new[] { "Display", "Video", "Graphics", "GPU" });
            double audioHealth = GetCategoryHealth(drivers, new[] { "Audio", "Sound", "Media" });
            double networkHealth = GetCategoryHealth(drivers, new[] { "Net", "Ethernet", "Wireless", "WiFi", "Bluetooth" });
            // A driver can match several lists, so a name such as "USB Audio Device" counts toward
            // both audio and storage.
            double storageHealth = GetCategoryHealth(drivers, new[] { "Storage", "SATA", "IDE", "SCSI", "Disk", "USB" });

            // Animate Visuals
            await AnimateResultsAsync(graphicsHealth, audioHealth, networkHealth, storageHealth);
        }

        /// <summary>
        /// The direct casts below require every fill border and tick to carry a ScaleTransform as
        /// its RenderTransform, otherwise they throw InvalidCastException.
        /// </summary>
        private async Task AnimateResultsAsync(double graphics, double audio, double network, double storage)
        {
             // Reset
             ((ScaleTransform)FillGraphics.RenderTransform).ScaleX = 0;
             ((ScaleTransform)FillAudio.RenderTransform).ScaleX = 0;
             ((ScaleTransform)FillNetwork.RenderTransform).ScaleX = 0;
             ((ScaleTransform)FillStorage.RenderTransform).ScaleX = 0;
             
             // Ticks start hidden and shrunk so they appear only after the bars have finished
             // growing.
             TickGraphics.Opacity = 0;
             TickAudio.Opacity = 0;
             TickNetwork.Opacity = 0;
             TickStorage.Opacity = 0;
             // Reset ticks Scale
             ((ScaleTransform)TickGraphics.RenderTransform).ScaleX = 0;
             ((ScaleTransform)TickGraphics.RenderTransform).ScaleY = 0;
             ((ScaleTransform)TickAudio.RenderTransform).ScaleX = 0;
             ((ScaleTransform)TickAudio.RenderTransform).ScaleY = 0;
             ((ScaleTransform)TickNetwork.RenderTransform).ScaleX = 0;
             ((ScaleTransform)TickNetwork.RenderTransform).ScaleY = 0;
             ((ScaleTransform)TickStorage.RenderTransform).ScaleX = 0;
             ((ScaleTransform)TickStorage.RenderTransform).ScaleY = 0;

             // Shared by all four bars so they grow together and finish at the same moment.
             var duration = TimeSpan.FromSeconds(1.5);
             var easing = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
             
             AnimateBar(FillGraphics, graphics, duration, easing);
             AnimateBar(FillAudio, audio, duration, easing);
             AnimateBar(FillNetwork, network, duration, easing);
             AnimateBar(FillStorage, storage, duration, easing);
             
             // Wait for animation to complete before showing ticks
             await Task.Delay(duration);
             // Ticks follow 0, 100, 200 and 300 ms after the bars; the method returns once the
             // last tick has started, not when its 400 ms animation ends.
             AnimateTickMark(TickGraphics);
             await Task.Delay(100); // Slight stagger
             AnimateTickMark(TickAudio);
             await Task.Delay(100);
             AnimateTickMark(TickNetwork);
             await Task.Delay(100);
             AnimateTickMark(TickStorage);
        }
        
        private static void AnimateBar(Border fillBorder, double percentage, TimeSpan duration, System.Windows.Media.Animation.EasingFunctionBase easing)
        {
            // Animate the Border's RenderTransform
            double targetScale = percentage / 100.0;
            // Maps a percentage to a horizontal scale, so 75 becomes 0.75 of the bar's full width,
            // always animating up from zero.
            var animation = new System.Windows.Media.Animation.DoubleAnimation(0, targetScale, duration)
            {
                EasingFunction = easing
            };
            
            // Unlike the reset step, this check quietly skips a border without a ScaleTransform
            // instead of throwing.
            if (fillBorder.RenderTransform is System.Windows.Media.ScaleTransform st)
            {
                 st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animation);
            }
        }
        
        internal static void AnimateTickMark(TextBlock tick)
        {
            // Fade In + Scale Up Bounce
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            
            // BackEase with amplitude 0.5 briefly overshoots past full size before settling at 1,
            // giving the bounce; the fade finishes 100 ms earlier.
            var scale = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.5 }
            };

            tick.BeginAnimation(TextBlock.OpacityProperty, fade);
            
            if (tick.RenderTransform is System.Windows.Media.ScaleTransform tickScale)
            {
                tickScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
                // The same animation drives both axes, so the tick grows evenly in width and
                // height.
                tickScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
            }
        }

        private double GetCategoryHealth(List<Models.DriverInfo> drivers, params string[] keywords)
        {
            // Matches keywords anywhere in the device name, ignoring case, so "Net" also matches
            // "Network" and "Ethernet".
            var relevantDrivers = drivers.Where(d => keywords.Any(k => d.DeviceName.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();
            // An empty category returns 0, which draws an empty bar rather than dividing by zero.
            if (relevantDrivers.Count == 0) return 0;
            var healthyCount = relevantDrivers.Count(d => d.Status != "Missing" && d.Status != "Error");
            // Example: four audio drivers, one of them Missing, give 3 / 4 * 100 = 75.
            return (double)healthyCount / relevantDrivers.Count * 100;
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty list and a grid with no list, as after a failed scan, both land on the "No
            // data" message.
            if (DriversGrid.ItemsSource is List<Models.DriverInfo> drivers && drivers.Count > 0)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Device Name,Manufacturer,Version,Date,Status,Details");
                    // Turns null into an empty field and doubles embedded quotes; for example, the
                    // value 12" Panel becomes 12"" Panel.
                    string Csv(string? v) => (v ?? "").Replace("\"", "\"\"");
                    
                    foreach (var d in drivers)
                    {
                        // Each field is wrapped in double quotes so commas inside names stay in
                        // one column; quotes inside the values are doubled, as CSV escapes them.
                        sb.AppendLine($"\"{Csv(d.DeviceName)}\",\"{Csv(d.Manufacturer)}\",\"{Csv(d.DriverVersion)}\",\"{Csv(d.InstallDate)}\",\"{Csv(d.Status)}\",\"{Csv(d.ErrorDescription)}\"");
                    }
                    
                    // Timestamp to the second, placed on the user's Desktop.
                    string filename = $"DriverScan_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);
                    
                    await File.WriteAllTextAsync(path, sb.ToString());
                    
                    // Logging happens only on success; an export failure is reported solely
                    // through the message box.
                    await _loggingService.LogActionAsync("Export", $"Exported {drivers.Count} drivers to CSV", "Success");
                    MessageBox.Show($"Exported successfully to:\n{path}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                 MessageBox.Show("No data to export. Please scan first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }



        private async void SearchUpdate_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The row's DriverInfo arrives through the button's Tag; a sender that is not a Button
            // or lacks that Tag ends the handler.
            var driver = button?.Tag as Models.DriverInfo;
            if (driver == null) return;

            // Update UI to searching state
            button.Content = "Checking...";
            button.IsEnabled = false;

            // Call Gemini Service
            string latest = await _geminiService.CheckForUpdateAsync(driver.DeviceName, driver.Manufacturer, driver.DriverVersion);

            // Log Action
            await _loggingService.LogActionAsync("Update Check", $"Checked update for {driver.DeviceName} ({driver.DriverVersion})", $"Result: {latest}");

            // Update Driver Object
            driver.LatestVersion = latest;
            // Re-enabled afterwards, so the same driver can be checked again.
            button.Content = "Done";
            button.IsEnabled = true;

            // Force Refresh to show new version text
            DriversGrid.Items.Refresh();
        }

        private async void CreateRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than Yes, including closing the dialog, does nothing.
            if (MessageBox.Show("Create a System Restore Point now?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                StatusText.Text = "Creating Restore Point...";
                
                string result = await _systemUtility.CreateRestorePointAsync("DriverScanner Backup");
                
                // The overlay is cleared before logging and before the modal result box, so it
                // does not stay up while the dialog waits.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = "Ready";
                
                await _loggingService.LogActionAsync("Create Restore Point", "User initiated system restore point creation", result);
                MessageBox.Show(result, "Restore Point");
            }
        }

        private async void BackupDrivers_Click(object sender, RoutedEventArgs e)
        {
            // A Windows Forms folder picker, so the project needs a Windows Forms reference;
            // cancelling skips the whole backup.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                StatusText.Text = "Backing up drivers...";
                
                string result = await _systemUtility.BackupDriversAsync(dialog.SelectedPath);
                
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = "Ready";

                await _loggingService.LogActionAsync("Backup Drivers", $"Backup to {dialog.SelectedPath}", result);
                MessageBox.Show(result, "Backup Complete");
            }
        }

        private async void InstallDriver_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Driver Information File (*.inf)|*.inf",
                Title = "Select Driver File"
            };

            // ShowDialog returns a nullable bool, so only an explicit true proceeds.
            if (dialog.ShowDialog() == true)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                StatusText.Text = "Installing driver...";
                
                string result = await _systemUtility.InstallDriverAsync(dialog.FileName);
                
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = "Ready";

                // Only the file name is logged, not the full path that was installed.
                await _loggingService.LogActionAsync("Install Driver", $"Installing INF: {Path.GetFileName(dialog.FileName)}", result);
                MessageBox.Show(result, "Installation Result");
            }
        }

        private async Task ScanDriversAsync(bool showOverlay = true)
        {
            StatusText.Text = "Scanning system drivers...";
            // Clearing the grid first removes stale rows and leaves it null if the scan fails,
            // which the dashboard and export checks rely on.
            DriversGrid.ItemsSource = null;
            DashboardScanButton.IsEnabled = false;
            DashboardRescanButton.IsEnabled = false;
            ExportButton.IsEnabled = false;
            // The default true shows the overlay for direct calls; the finally block hides it
            // whichever way was chosen.
            if (showOverlay) LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                // Run scan on background thread
                var drivers = await Task.Run(() => _driverService.ScanDrivers());
                
                // Set after the await, back on the UI thread, so the grid can be updated directly.
                DriversGrid.ItemsSource = drivers;
                StatusText.Text = $"Scan complete. Found {drivers.Count} devices.";
                
                // Logic for active/inactive counts
                int missing = drivers.Count(d => d.Status == "Missing");
                int error = drivers.Count(d => d.Status == "Error");
                int inactive = missing + error;
                // Same split as the dashboard's Active figure; 120 devices with 3 missing and 2
                // errors log Active 115, Inactive 5.
                int active = drivers.Count - inactive;
                
                 await _loggingService.LogActionAsync("Scan Drivers", "Full system driver scan", $"Found {drivers.Count} devices, Active: {active}, Inactive: {inactive}");
            }
            catch (Exception ex)
            {
                StatusText.Text = "Scan failed.";
                await _loggingService.LogActionAsync("Scan Drivers", "Full system driver scan", "Failed: " + ex.Message);
                MessageBox.Show($"Error during scan: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the buttons disabled at the start are
                // always restored.
                DashboardScanButton.IsEnabled = true;
                DashboardRescanButton.IsEnabled = true;
                ExportButton.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }



        // Global handler for Copy functionality
        private void DriversGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Find if the clicked element is a DataGridCell
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            // Walks up the visual tree from the clicked element; stopping at the headers presenter
            // means clicks on column headers never copy anything.
            while ((dep != null) && !(dep is DataGridCell) && !(dep is System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter))
            {
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }

            if (dep is DataGridCell cell)
            {
                // Skip Action column
                if (cell.Column.Header?.ToString() == "Action") return;

                string textToCopy = "";

                // A plain text column displays its value as a TextBlock directly in the cell's
                // Content.
                if (cell.Content is TextBlock textBlock)
                {
                    textToCopy = textBlock.Text;
                }
                else if (cell.Content is System.Windows.Controls.ContentPresenter cp && cp.Content is TextBlock cpTextBlock)
                {
                     textToCopy = cpTextBlock.Text;
                }
                else if (cell.DataContext is Models.DriverInfo info)
                {
                     // Handle specific columns if direct content type differs
                     if (cell.Column.Header?.ToString() == "Status") textToCopy = info.Status;
                }

                // Empty or whitespace text leaves both the clipboard and the status bar unchanged.
                if (!string.IsNullOrWhiteSpace(textToCopy))
                {
                    Clipboard.SetText(textToCopy);
                    StatusText.Text = "Copied to clipboard: " + textToCopy;
                }
            }
        }
    }
}
