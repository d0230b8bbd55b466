using System.Windows;

namespace DriverScannerInstaller
{
    public partial class App : Application
    {
    }
}
