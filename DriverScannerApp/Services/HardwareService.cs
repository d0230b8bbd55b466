/*
 * Collects a fixed set of machine facts as display strings keyed by label. Most values come from
 * the first WMI instance of a class, while RAM, resolution, uptime, disk, IP and MAC have their
 * own helpers. Every helper catches its own errors and returns a placeholder, so GetHardwareInfo
 * returns all its keys even when queries fail. The "Device ID" entry here is the raw processor ID,
 * not the hashed fingerprint from DeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Sockets;

namespace DriverScannerApp.Services
{
    public class HardwareService
    {
        public string GetProcessorId()
        {
            // WMI query for the CPU's ProcessorId
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_Processor"))
                {
                    // Only the first processor row is read. A null value, no rows or a failed
                    // query all give "UnknownID".
                    foreach (var obj in searcher.Get()) return obj["ProcessorId"]?.ToString() ?? "UnknownID";
                }
            }
            catch { }
            return "UnknownID";
        }

        public Dictionary<string, string> GetHardwareInfo()
        {
            var hw = new Dictionary<string, string>();
            
            // Basic Info
            hw["Device Name"] = Environment.MachineName;
            hw["Manufacturer"] = GetWmiInfo("Win32_ComputerSystem", "Manufacturer");
            hw["Model"] = GetWmiInfo("Win32_ComputerSystem", "Model");
            hw["Device ID"] = GetProcessorId(); 
            hw["System Type"] = GetWmiInfo("Win32_ComputerSystem", "SystemType");

            // Hardware Components
            hw["CPU"] = GetWmiInfo("Win32_Processor", "Name");
            hw["RAM"] = GetRamInfo();
            // On machines with several video controllers, only the first one returned is shown.
            hw["GPU"] = GetWmiInfo("Win32_VideoController", "Name");
            hw["Resolution"] = GetScreenResolution();
            hw["Motherboard"] = GetWmiInfo("Win32_BaseBoard", "Product");
            hw["BIOS Version"] = GetWmiInfo("Win32_BIOS", "SMBIOSBIOSVersion");
            hw["OS"] = GetWmiInfo("Win32_OperatingSystem", "Caption");
            hw["OS Build"] = GetWmiInfo("Win32_OperatingSystem", "BuildNumber");
            
            // Uptime
            hw["Uptime"] = GetUptime();
            
            // Disk Info (First Drive)
            hw["Main Disk"] = GetDiskInfo();

            // Network Info
            hw["IP Address"] = GetIpAddress();
            hw["MAC Address"] = GetMacAddress();

            return hw;
        }

        /// <summary>
        /// Walks the video controllers and returns the first one reporting both current resolution
        /// values, e.g. "1920 x 1080". Controllers with a null in either value are skipped.
        /// </summary>
        private string GetScreenResolution()
        {
             try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        var x = obj["CurrentHorizontalResolution"];
                        var y = obj["CurrentVerticalResolution"];
                        if (x != null && y != null) return $"{x} x {y}";
                    }
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// LastBootUpTime is a WMI datetime string converted to a local DateTime. The difference is
        /// shown without seconds, e.g. 1 day, 3 hours and 5 minutes as "1d 3h 5m". Days are not
        /// capped, so a long uptime keeps growing the day count.
        /// </summary>
        private string GetUptime()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        string boot = obj["LastBootUpTime"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(boot))
                        {
                            var bootTime = ManagementDateTimeConverter.ToDateTime(boot);
                            var uptime = DateTime.Now - bootTime;
                            return $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m";
                        }
                    }
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// Reports only the first drive whose MediaType is fixed hard disk media. Size is bytes
        /// divided by 2^30 with integer truncation, e.g. 512110190592 bytes gives 476 GB. A missing
        /// or unparsable size returns just the model name.
        /// </summary>
        private string GetDiskInfo()
        {
             try
            {
                // Query Win32_DiskDrive for the first fixed disk
                using (var searcher = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        string model = obj["Model"]?.ToString() ?? "Disk";
                        string sizeStr = obj["Size"]?.ToString() ?? "";
                        if (long.TryParse(sizeStr, out long sizeBytes))
                        {
                            long sizeGB = sizeBytes / (1024 * 1024 * 1024);
                            return $"{model} ({sizeGB} GB)";
                        }
                        return model;
                    }
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// Returns the first IPv4 address from a DNS lookup of the local host name, in the order
        /// the resolver lists them. IPv6 entries are skipped.
        /// </summary>
        private string GetIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// Takes the first interface that is up, in the order GetAllNetworkInterfaces returns them.
        /// The physical address is written as hex digits with no separators.
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            } catch { }
            return "Unknown";
        }

        /// <summary>
        /// Uses the same first-row pattern as GetProcessorId, with the query built from the
        /// arguments. No rows, a null value or a failure all give "Unknown".
        /// </summary>
        private string GetWmiInfo(string table, string prop)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {table}"))
                {
                    foreach (var obj in searcher.Get()) return obj[prop]?.ToString() ?? "Unknown";
                }
            }
            catch { }
            return "Unknown";
        }

        /// <summary>
        /// Sums Capacity over all memory modules and truncates to whole GiB, e.g. two
        /// 8589934592-byte modules give "16 GB". With no readable modules the result is "0 GB", not
        /// "Unknown".
        /// </summary>
        private string GetRamInfo()
        {
            try
            {
                long totalMemory = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        if (long.TryParse(obj["Capacity"]?.ToString(), out long cap)) totalMemory += cap;
                    }
                }
                return $"{totalMemory / (1024 * 1024 * 1024)} GB";
            }
            catch { return "Unknown"; }
        }
    }
}
