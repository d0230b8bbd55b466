/*
 * Runs the app's update check, activity logging and sign-in against a local ApiServer. Each test
 * gets its own server on a fresh loopback port and its own temporary config folder. The
 * constructor starts the server and points DRIVERSCAN_API_URL at its api.php path. Dispose closes
 * the server and clears that variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DriverScannerApp.Services;
using Xunit;

namespace DriverScanner.Tests
{
    // The app's web calls, made against the API stand-in started here on a free loopback port.
    public sealed class ApiTests : IDisposable
    {
        private readonly ApiServer _server;

        public ApiTests()
        {
            // Binding to port 0 lets the system pick an unused port; the probe is stopped at once
            // so that HttpListener can claim the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The catalogue holds one device, so the server answers "Unknown" for any other name.
            _server = new ApiServer($"http://localhost:{port}/", new Dictionary<string, string> { ["NVIDIA GeForce RTX 3060"] = "32.0.15.6094" });
            _server.Start();
            Environment.SetEnvironmentVariable("DRIVERSCAN_API_URL", $"http://localhost:{port}/api.php");
            // On Linux the log folder under the application data folder follows this.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable("DRIVERSCAN_API_URL", null);
        }

        [Fact]
        public async Task CheckForUpdate_AnswersFromTheCatalogue()
        {
            var geminiService = new GeminiService("BFEBFBFF000906ED");

            // An older installed version is expected to bring back the catalogue's version, the
            // same version "Up to Date", and a device absent from the catalogue "NA".
            Assert.Equal("32.0.15.6094", await geminiService.CheckForUpdateAsync("NVIDIA GeForce RTX 3060", "NVIDIA", "31.0.15.3623"));
            Assert.Equal("Up to Date", await geminiService.CheckForUpdateAsync("NVIDIA GeForce RTX 3060", "NVIDIA", "32.0.15.6094"));
            Assert.Equal("NA", await geminiService.CheckForUpdateAsync("Realtek Audio", "Realtek", "6.0.9400.1"));
        }

        [Fact]
        public async Task LogAction_WritesMonthlyFileAndSendsItWithTheSignedInEmail()
        {
            var loggingService = new LoggingService();
            var subscriptionService = new SubscriptionService();

            await loggingService.LogActionAsync("Scan Drivers", "Full system driver scan", "Found 4 devices");

            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaNor", "DriverScanner", "Logs", $"activity_log_{DateTime.Now:yyyyMM}.txt");
            // The NewLine is appended because the text sent to the server is expected to be the
            // whole file line, line break included.
            string line = File.ReadLines(logFile).Last() + Environment.NewLine;
            Assert.Contains("] ACTION: Scan Drivers | DETAILS: Full system driver scan | RESULT: Found 4 devices", line);
            var sent = Assert.Single(_server.Logs);
            // No sign-in has happened yet, so the single entry sent is expected to carry
            // "unknown_user" and this machine's device ID.
            Assert.Equal((DeviceInfo.GetDeviceID(), "unknown_user", line), (sent.DeviceId, sent.Email, sent.LogData));

            var unpaid = await subscriptionService.LoginAsync("free@example.com");
            Assert.Equal(("expired", 0), (unpaid.Status, unpaid.DaysLeft));
            // An expired answer is expected to leave no signed-in email, while the paid sign-in
            // below makes later log entries carry that email.
            Assert.Null(SubscriptionService.CurrentEmail);

            _server.MarkPaid("paid@example.com", 30);
            var paid = await subscriptionService.LoginAsync("paid@example.com");
            Assert.Equal(("active", 30), (paid.Status, paid.DaysLeft));

            await loggingService.LogActionAsync("Sign In", "Sign in as paid@example.com", "Status: active");
            Assert.Contains("ACTION: Sign In", File.ReadLines(logFile).Last());
            Assert.Equal("paid@example.com", _server.Logs.Last().Email);
        }

        [Fact]
        public async Task WithoutServer_UpdateCheckGivesNaAndSignInGivesError()
        {
            // Closing the listener makes the requests fail to connect, and the services are
            // expected to turn that into "NA" and an "error" status instead of throwing.
            _server.Dispose();

            Assert.Equal("NA", await new GeminiService("BFEBFBFF000906ED").CheckForUpdateAsync("NVIDIA GeForce RTX 3060", "NVIDIA", "31.0.15.3623"));
            var result = await new SubscriptionService().LoginAsync("paid@example.com");
            Assert.Equal("error", result.Status);
        }
    }
}
