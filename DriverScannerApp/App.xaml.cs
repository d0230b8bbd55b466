using System.Windows;

namespace DriverScannerApp
{
    public partial class App : Application
    {
    }
}
