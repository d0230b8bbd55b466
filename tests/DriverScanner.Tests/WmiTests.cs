/*
 * Feeds made-up WMI instances to the app's driver scan, hardware summary and device ID through the
 * file named by WMI_STUB_DATA, then checks the values the app derives from them. Each test
 * serializes an anonymous object whose property names become the class names and instance
 * properties in the JSON the searcher reads. The searcher reads the variable again on every query,
 * so a new file takes effect at the next call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using DriverScannerApp.Services;
using Xunit;

// The tests share environment variables (the WMI data, the API address, the config folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverScanner.Tests
{
    public class WmiTests
    {
        // Writes the WMI class instances to a file and points the WMI stand-in at it.
        private static void UseWmiData(object classes)
        {
            // Each call writes a new temporary file, so a test never reads data from an earlier
            // one.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, JsonSerializer.Serialize(classes));
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", path);
        }

        [Fact]
        public void ScanDrivers_SetsStatusDateAndCategoryOfEachDevice()
        {
            UseWmiData(new
            {
                Win32_PnPEntity = new[]
                {
                    new { DeviceID = "PCI\\VEN_10DE", Name = "NVIDIA GeForce RTX 3060", Manufacturer = "NVIDIA", ConfigManagerErrorCode = 0 },
                    new { DeviceID = "HDAUDIO\\REALTEK", Name = "Realtek Audio", Manufacturer = "Realtek", ConfigManagerErrorCode = 10 },
                    new { DeviceID = "USB\\BT", Name = "Bluetooth Adapter", Manufacturer = "Microsoft", ConfigManagerErrorCode = 28 },
                    new { DeviceID = "ACPI\\PNP0A08", Name = "PCI Express Root Complex", Manufacturer = "(Standard system devices)", ConfigManagerErrorCode = 0 },
                    new { DeviceID = "HID\\SURFACE", Name = "Surface Pen", Manufacturer = "Microsoft", ConfigManagerErrorCode = 45 },
                },
                Win32_PnPSignedDriver = new[]
                {
                    new { DeviceID = "pci\\ven_10de", DriverVersion = "31.0.15.3623", DriverDate = "20230512000000.******+000" },
                    new { DeviceID = "HDAUDIO\\REALTEK", DriverVersion = "6.0.9400.1", DriverDate = "20220301000000.******+000" },
                    new { DeviceID = "HID\\SURFACE", DriverVersion = "1.0", DriverDate = "2021" },
                },
            });

            // Results are keyed by device name, so every name in the data must be unique or
            // ToDictionary throws.
            var drivers = new DriverService().ScanDrivers().ToDictionary(d => d.DeviceName);

            // The GPU's signed-driver row differs from the device ID only in case and still
            // supplies its version and date. The date text 20230512000000 becomes 2023-05-12 even
            // though its fraction digits are masked.
            var gpu = drivers["NVIDIA GeForce RTX 3060"];
            Assert.Equal(("OK", "", "31.0.15.3623", "2023-05-12"), (gpu.Status, gpu.ErrorDescription, gpu.DriverVersion, gpu.InstallDate));
            Assert.Equal(("Vendor", false, "Check Update"), (gpu.Category, gpu.IsSystemDriver, gpu.UpdateStatus));

            // Error code 10 is expected to give "Device cannot start.", while code 45 on the pen
            // below only gets the generic "Error Code: 45" text.
            var audio = drivers["Realtek Audio"];
            Assert.Equal(("Error", "Device cannot start.", "6.0.9400.1", "2022-03-01"), (audio.Status, audio.ErrorDescription, audio.DriverVersion, audio.InstallDate));

            // Code 28 is expected to mark the device Missing, with no driver version or date,
            // since it has no signed-driver row.
            var bluetooth = drivers["Bluetooth Adapter"];
            Assert.Equal(("Missing", "Unknown / Not Installed", "Unknown"), (bluetooth.Status, bluetooth.DriverVersion, bluetooth.InstallDate));
            Assert.Equal(("System", "Managed by Windows", "Drivers for this device are not installed."), (bluetooth.Category, bluetooth.UpdateStatus, bluetooth.ErrorDescription));

            // The "(Standard system devices)" manufacturer is expected to make this device a
            // system driver even with status OK. The Microsoft pen below is still expected to be
            // Vendor.
            var root = drivers["PCI Express Root Complex"];
            Assert.Equal(("OK", "System", true, "Managed by Windows", "Managed by Windows."), (root.Status, root.Category, root.IsSystemDriver, root.UpdateStatus, root.ErrorDescription));

            // The pen's DriverDate "2021" is shorter than the 21 characters the DMTF converter
            // cuts, and the date is expected to fall back to "Unknown".
            var pen = drivers["Surface Pen"];
            Assert.Equal(("Error", "Error Code: 45", "Unknown", "Vendor"), (pen.Status, pen.ErrorDescription, pen.InstallDate, pen.Category));
        }

        [Fact]
        public void GetHardwareInfo_ReadsEachComponent()
        {
            // The boot time is 1 day, 2 h, 3 min and 30 s ago, written as UTC digits with a +000
            // offset. The expected "1d 2h 3m" drops the seconds, and the extra 30 s keep the
            // minute from changing while the test runs.
            var bootTime = DateTimeOffset.UtcNow - new TimeSpan(1, 2, 3, 30);
            UseWmiData(new
            {
                Win32_Processor = new[] { new { Name = "Intel(R) Core(TM) i7-9700", ProcessorId = "BFEBFBFF000906ED" } },
                Win32_PhysicalMemory = new[] { new { Capacity = "8589934592" }, new { Capacity = "4294967296" } },
                Win32_DiskDrive = new[]
                {
                    new { Model = "USB Stick", Size = "32017047552", MediaType = "Removable Media" },
                    new { Model = "Samsung SSD 970", Size = "500107862016", MediaType = "Fixed hard disk media" },
                },
                Win32_VideoController = new object[]
                {
                    new { Name = "Remote Display Adapter" },
                    new { Name = "NVIDIA GeForce RTX 3060", CurrentHorizontalResolution = 1920, CurrentVerticalResolution = 1080 },
                },
                Win32_OperatingSystem = new[] { new { Caption = "Microsoft Windows 11 Pro", LastBootUpTime = bootTime.ToString("yyyyMMddHHmmss.ffffff") + "+000" } },
            });
            var hardwareService = new HardwareService();

            var info = hardwareService.GetHardwareInfo();

            Assert.Equal("Intel(R) Core(TM) i7-9700", info["CPU"]);
            // 8589934592 + 4294967296 bytes is 12884901888, which is 12 × 1024³ and so gives "12
            // GB".
            Assert.Equal("12 GB", info["RAM"]);
            // The removable stick is expected to be skipped. For the SSD, 500107862016 / 1024³ is
            // about 465.76, so the expected "465 GB" shows the size is cut, not rounded.
            Assert.Equal("Samsung SSD 970 (465 GB)", info["Main Disk"]);
            // The first controller supplies the name, while the resolution comes from the second
            // controller, the only one with those properties.
            Assert.Equal("Remote Display Adapter", info["GPU"]);
            Assert.Equal("1920 x 1080", info["Resolution"]);
            Assert.Equal("1d 2h 3m", info["Uptime"]);
            // The data has no Win32_BIOS class, so that query finds nothing and the value is
            // expected to be "Unknown".
            Assert.Equal("Unknown", info["BIOS Version"]);
            Assert.Equal("BFEBFBFF000906ED", hardwareService.GetProcessorId());
        }

        [Fact]
        public void GetDeviceID_HashesProcessorBoardAndDisk()
        {
            // Each call builds the same three classes; only the disk serial number changes.
            object Machine(string diskSerial) => new
            {
                Win32_Processor = new[] { new { ProcessorId = "BFEBFBFF000906ED" } },
                Win32_BaseBoard = new[] { new { SerialNumber = "MB-1234" } },
                Win32_DiskDrive = new[] { new { SerialNumber = diskSerial } },
            };
            UseWmiData(Machine("S3EVNX0M"));
            string deviceId = DeviceInfo.GetDeviceID();

            // The ID is expected to be 16 uppercase hex characters. Padding the serial with spaces
            // is expected to keep the same ID, and a different serial to change it.
            Assert.Matches("^[0-9A-F]{16}$", deviceId);
            UseWmiData(Machine(" S3EVNX0M "));
            Assert.Equal(deviceId, DeviceInfo.GetDeviceID());
            UseWmiData(Machine("S4EWNX0N"));
            Assert.NotEqual(deviceId, DeviceInfo.GetDeviceID());
        }
    }
}
