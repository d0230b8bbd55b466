/*
 * Builds the driver list by reading every Plug and Play device and every signed driver record
 * through WMI, then joining them per device on DeviceID. For each device it maps the configuration
 * error code to a status and text, and takes the version and date from the matching signed record.
 * Errored devices with no driver or an unknown name are marked Missing, and each device is
 * classified as System or Vendor, which sets its update status. Any exception ends the scan and
 * returns the devices already added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DriverScannerApp.Models;
using System.Windows;

namespace DriverScannerApp.Services
{
    public class DriverService
    {
        public List<DriverInfo> ScanDrivers()
        {
            var drivers = new List<DriverInfo>();
            try
            {
                // Query against Win32_PnPEntity via ManagementObjectSearcher
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    // Both result sets are turned into lists up front, so the signed-driver list
                    // can be searched once per device without querying WMI again.
                    using var entityResults = searcher.Get();
                    var entities = entityResults.Cast<ManagementObject>().ToList();
                    using var signedSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver");
                    using var signedResults = signedSearcher.Get();
                    var signedDrivers = signedResults.Cast<ManagementObject>().ToList();

                    foreach (var entity in entities)
                    {
                        var driver = new DriverInfo();
                        // If DeviceID is null, no signed record can match, since Equals against
                        // null is false, and ClassifyDriver receives null.
                        string deviceId = entity["DeviceID"]?.ToString();
                        driver.DeviceName = entity["Name"]?.ToString() ?? "Unknown Device";
                        driver.Manufacturer = entity["Manufacturer"]?.ToString() ?? "Unknown";
                        driver.DeviceID = deviceId;

                        // Status Code mapping: 0 = OK, Non-zero = Error
                        int statusCode = Convert.ToInt32(entity["ConfigManagerErrorCode"]);
                        driver.Status = statusCode == 0 ? "OK" : "Error";
                        driver.ErrorDescription = ""; // Reset error description

                        // Status is already Error for any nonzero code; this branch adds the text,
                        // e.g. code 28 gives "Drivers for this device are not installed."
                        if (statusCode != 0)
                        {
                            driver.Status = "Error";
                            driver.ErrorDescription = GetErrorDescription(statusCode);
                        }

                        // Find matching signed driver info by exact device ID
                        var signedDriver = signedDrivers.FirstOrDefault(d => 
                            (d["DeviceID"] != null && d["DeviceID"].ToString().Equals(deviceId, StringComparison.OrdinalIgnoreCase)));

                        driver.DriverVersion = signedDriver?["DriverVersion"]?.ToString() ?? "Unknown / Not Installed";
                        string? dateStr = signedDriver?["DriverDate"]?.ToString(); // YYYYMMDD

                        driver.InstallDate = "Unknown";
                        // Format Date (YYYYMMDD -> YYYY-MM-DD)
                        if (!string.IsNullOrEmpty(dateStr) && dateStr.Length >= 8)
                        {
                            try 
                            {
                                string year = dateStr.Substring(0, 4);
                                string month = dateStr.Substring(4, 2);
                                string day = dateStr.Substring(6, 2);
                                driver.InstallDate = $"{year}-{month}-{day}";
                            } 
                            catch { }
                        }

                        // Check for missing drivers
                        if (driver.Status == "Error") {
                            if (driver.DriverVersion == "Unknown / Not Installed" || driver.DeviceName.Contains("Unknown")) {
                                driver.Status = "Missing";
                            }
                        }

                        // Apply Classification
                        var (category, isSystem) = ClassifyDriver(driver.DeviceName, driver.Manufacturer, deviceId); 
                        driver.Category = category;
                        driver.IsSystemDriver = isSystem;
                        
                        // Default update status for non-system drivers
                        driver.UpdateStatus = isSystem ? "Managed by Windows" : "Check Update";
                        
                        // System drivers without an error are managed by Windows
                        if (isSystem && string.IsNullOrEmpty(driver.ErrorDescription)) {
                             driver.ErrorDescription = "Managed by Windows.";
                        }

                        drivers.Add(driver);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go only to the console, and the caller still gets the partial list. An
                // empty result can therefore mean either no devices or an early failure.
                Console.WriteLine($"Error scanning drivers: {ex.Message}");
            }
            return drivers;
        }

        /// <summary>
        /// Rules run in order and the first match wins: name keywords, then a Microsoft
        /// manufacturer unless the name contains Surface, then everything else as Vendor. For
        /// example, "PCI Express Root Port" is System from its name, a Microsoft "Audio Controller"
        /// is System via the Controller rule, and a Microsoft "Surface Pen" ends up Vendor.
        /// Matching is case-insensitive substring search, so "System" also matches inside longer
        /// names.
        /// </summary>
        private (string Category, bool IsSystem) ClassifyDriver(string? name, string? manufacturer, string deviceId)
        {
            // Handle nulls
            name = name ?? "";
            manufacturer = manufacturer ?? "";
            deviceId = deviceId ?? "";

            // System Keywords
            if (name.Contains("System", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Processor", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("PCI", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ACPI", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("UMBus", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Enumerator", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Volume", StringComparison.OrdinalIgnoreCase) ||
                (name.Contains("Controller", StringComparison.OrdinalIgnoreCase) && manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)))
            {
                return ("System", true);
            }

            // Microsoft/Generic checks
            if (manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) && !name.Contains("Surface", StringComparison.OrdinalIgnoreCase))
            {
                return ("System", true);
            }

            // Vendor Keywords
            if (manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("Realtek", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("Atheros", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("Broadcom", StringComparison.OrdinalIgnoreCase) ||
                manufacturer.Contains("Synaptics", StringComparison.OrdinalIgnoreCase))
            {
                 return ("Vendor", false);
            }

            return ("Vendor", false); // Default to Vendor/Third-party if unknown
        }

        /// <summary>
        /// Maps a handful of ConfigManagerErrorCode values to text; any other code, e.g. 22,
        /// becomes "Error Code: 22". ScanDrivers calls this only for nonzero codes, so case 0 is
        /// not reached from there.
        /// </summary>
        private string GetErrorDescription(int errorCode)
        {
            switch (errorCode)
            {
                case 0: return "Device is working properly.";
                case 1: return "Device is not configured correctly.";
                case 10: return "Device cannot start.";
                case 18: return "Reinstall driver.";
                case 28: return "Drivers for this device are not installed.";
                case 31: return "Device is not working properly (Windows cannot load the drivers).";
                case 39: return "Windows cannot load the device driver (Corrupted or Missing).";
                default: return $"Error Code: {errorCode}";
            }
        }
    }
}
