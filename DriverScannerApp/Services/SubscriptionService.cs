/*
 * Logs an email in against the remote API, sending the device fingerprint and machine name, and
 * deserializes the JSON reply into SubscriptionResult. A success or active status stores the email
 * in the static CurrentEmail, which LoggingService reads. Every failure comes back as an error
 * result rather than an exception.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriverScannerApp.Services
{
    public class SubscriptionService
    {
        private static string API_URL => Environment.GetEnvironmentVariable("DRIVERSCAN_API_URL") ?? "https://driverscan.example/api.php";
        /// <summary>
        /// One HttpClient per instance is reused for each login.
        /// </summary>
        private readonly HttpClient _client;
        public static string? CurrentEmail { get; private set; }

        public SubscriptionService()
        {
            _client = new HttpClient();
        }

        public async Task<SubscriptionResult> LoginAsync(string email)
        {
            try
            {
                string devId = DeviceInfo.GetDeviceID();
                string devName = DeviceInfo.GetDeviceName();
                
                // The Ticks value makes each URL unique, so caches between client and server treat
                // every login as a new request.
                string url = $"{API_URL}?action=login&email={Uri.EscapeDataString(email)}&device_id={devId}&device_name={Uri.EscapeDataString(devName)}&_={DateTime.Now.Ticks}";
                
                string json = await _client.GetStringAsync(url);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var res = JsonSerializer.Deserialize<SubscriptionResult>(json, opts);

                // Status is compared case-sensitively, so "Success" would not set CurrentEmail. A
                // failed login leaves any earlier email in place.
                if (res?.Status == "success" || res?.Status == "active")
                {
                    CurrentEmail = email;
                }
                return res ?? new SubscriptionResult { Status = "error", Message = "Invalid response" };
            }
            catch (Exception ex)
            {
                return new SubscriptionResult { Status = "error", Message = "Login failed: " + ex.Message };
            }
        }
    }

    public class SubscriptionResult
    {
        public string? Status { get; set; }
        public int DaysLeft { get; set; }
        public string? Message { get; set; }
    }
}
