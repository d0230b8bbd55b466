/*
 * Appends action records to a per-month text file under the user's roaming application data. Each
 * record is then posted to the remote API with the device fingerprint and the signed-in email. The
 * file path is fixed at construction, so one instance keeps writing to the month it was created
 * in. Every failure is swallowed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using DriverScannerApp.Models;

namespace DriverScannerApp.Services
{
    public class LoggingService
    {
        private readonly string _logPath;

        public LoggingService()
        {
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string logDir = Path.Combine(roamingAppData, "RenvaNor", "DriverScanner", "Logs");
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            
            // The yyyyMM suffix gives one file per calendar month.
            string dateSuffix = DateTime.Now.ToString("yyyyMM");
            _logPath = Path.Combine(logDir, $"activity_log_{dateSuffix}.txt");
        }

        public async Task LogActionAsync(string action, string details, string result)
        {
            try
            {
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string logEntry = $"[{ts}] ACTION: {action} | DETAILS: {details} | RESULT: {result}{Environment.NewLine}";
                
                // The upload runs only after the local append succeeds; an append failure jumps to
                // the catch and skips the upload.
                await File.AppendAllTextAsync(_logPath, logEntry);

                // Cloud Sync
                await SendLogToServerAsync(logEntry);
            }
            catch (Exception)
            {
                // Intentionally silenced to prevent app crashes. Log failure is non-critical.
            }
        }

        private async Task SendLogToServerAsync(string logEntry)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The fingerprint is recomputed through WMI for every log entry.
                    string devId = DeviceInfo.GetDeviceID();
                    // CurrentEmail is set only by a successful SubscriptionService login; until
                    // then entries are tagged unknown_user.
                    string user = SubscriptionService.CurrentEmail ?? "unknown_user";

                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("log_data", logEntry),
                        new KeyValuePair<string, string>("email", user)
                    });

                    string apiUrl = Environment.GetEnvironmentVariable("DRIVERSCAN_API_URL") ?? "https://driverscan.example/api.php";
                    string url = apiUrl + "?action=log&device_id=" + devId;
                    await client.PostAsync(url, content);
                }
            }
            catch 
            {
                // Log sync failure is non-critical, silently ignored.
            }
        }
    }
}
