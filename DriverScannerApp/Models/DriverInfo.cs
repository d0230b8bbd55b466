/*
 * Holds one scanned device's identity, driver version, status and classification for display. Only
 * LatestVersion raises PropertyChanged, so a view bound to it refreshes when that value is filled
 * in later. The other properties are set once while DriverService builds the object and are never
 * announced.
 */
using System.ComponentModel;

namespace DriverScannerApp.Models
{
    public class DriverInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so the LatestVersion
        /// setter raises the event without passing a string.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string DeviceName { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string DriverVersion { get; set; } = string.Empty;
        public bool IsSystemDriver { get; set; } = false;

        private string _latestVersion = "Unknown";
        public string LatestVersion 
        {
            get { return _latestVersion; }
            // The event fires only on a real change, so assigning the same version again does not
            // trigger a redundant refresh.
            set { if (_latestVersion != value) { _latestVersion = value; OnPropertyChanged(); } }
        }

        public string Status { get; set; } = "Unknown";
        public string DeviceID { get; set; } = string.Empty;
        public string InstallDate { get; set; } = string.Empty;
        public string ErrorDescription { get; set; } = string.Empty;
        public string Category { get; set; } = "Unknown"; // System, Vendor, Unknown
        public string UpdateStatus { get; set; } = ""; // Managed by Windows, Check Update, etc.
    }
}
