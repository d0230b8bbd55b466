/*
 * Derives a short machine fingerprint from the processor ID, baseboard serial and disk serial read
 * through WMI, and exposes the machine name. LoggingService and SubscriptionService send both
 * values to the server.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DriverScannerApp.Services
{
    public static class DeviceInfo
    {
        public static string GetDeviceID()
        {
            try
            {
                string processorId = GetWmiProperty("Win32_Processor", "ProcessorId");
                string motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                string diskSerial = GetWmiProperty("Win32_DiskDrive", "SerialNumber");
                string rawId = $"{processorId}-{motherboardSerial}-{diskSerial}";
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                    // The 32-byte hash becomes 64 hex characters once the dashes are stripped, and
                    // only the first 16 are kept. A part that could not be read is empty but keeps
                    // its dash separators.
                    return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16);
                }
            }
            catch { return "UNKNOWN-DEVICE-ID"; }
        }
        
        public static string GetDeviceName() => Environment.MachineName;
        
        private static string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}"))
                {
                    // Returns from inside the loop, so only the first instance's value is used,
                    // such as the first disk drive listed. No rows, or any WMI failure, give an
                    // empty string.
                    foreach (var obj in searcher.Get()) return obj[propertyName]?.ToString()?.Trim() ?? "";
                }
            }
            catch { }
            return "";
        }
    }
}
