/*
 * Asks the remote API whether a newer driver exists for one device, sending the fingerprint given
 * at construction with the device name, manufacturer and current version. The reply's result field
 * is reduced to three outcomes. A differing version string is returned as is, and a value equal to
 * the current version becomes "Up to Date". Everything else becomes "NA": any exception, a
 * non-success status, a missing or empty result, or the words Unknown or Error.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;

namespace DriverScannerApp.Services
{
    public class GeminiService
    {
        // Configuration Strings
        // DRIVERSCAN_API_URL, where set, points the app at another server.
        private static string ApiUrl => Environment.GetEnvironmentVariable("DRIVERSCAN_API_URL") ?? "https://driverscan.example/api.php";
        
        private string _deviceId;

        // Constructor with Device ID
        public GeminiService(string deviceId)
        {
            _deviceId = deviceId;
        }
        
        // No-op
        public void SetApiKey(string key) { }

        public async Task<string> CheckForUpdateAsync(string deviceName, string manufacturer, string currentVersion)
        {
            try
            {
                // A new HttpClient is created and disposed for each call.
                using (HttpClient client = new HttpClient())
                {
                    // Protocol: ?action=update_check&device_id=ID&device=NAME&manufacturer=MANUFACTURER&version=VER
                    string url = $"{ApiUrl}?action=update_check&device_id={_deviceId}&device={Uri.EscapeDataString(deviceName)}&manufacturer={Uri.EscapeDataString(manufacturer)}&version={Uri.EscapeDataString(currentVersion)}";
                    
                    var response = await client.GetAsync(url);
                    if (!response.IsSuccessStatusCode) return "NA"; // Silent Fail
                    
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    
                    // Simple manual JSON parsing for {"result": "..."}
                    using (JsonDocument doc = JsonDocument.Parse(jsonResponse))
                    {
                        // A missing result property falls through to "NA". A non-string result
                        // makes GetString throw, which the catch also turns into "NA".
                        if (doc.RootElement.TryGetProperty("result", out JsonElement resultElement))
                        {
                            string result = resultElement.GetString()?.Trim() ?? "";
                            
                            if (string.IsNullOrEmpty(result)) return "NA";
                            
                            // Treat unknown or error results as not available
                            if (result.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return "NA";
                            if (result.Equals("Error", StringComparison.OrdinalIgnoreCase)) return "NA";
                            
                            // The comparison ignores case but is otherwise exact, so a result of
                            // "1.2.0" against a current "1.2" is returned as a new version.
                            if (result.Equals(currentVersion, StringComparison.OrdinalIgnoreCase))
                            {
                                return "Up to Date";
                            }

                            return result;
                        }
                    }
                    return "NA";
                }
            }
            catch
            {
                return "NA"; // Fail-safe
            }
        }

    }
}
