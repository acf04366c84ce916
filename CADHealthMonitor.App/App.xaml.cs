using System.Windows;
using CADHealthMonitor.Core;
using Licensing;

namespace CADHealthMonitor.App
{
    /// <summary>
    /// Start of the program: crash reports first, then the license. The main window opens only
    /// with a valid license or running trial, or after a valid activation in the license window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CrashReportCollector.Initialize();
            // Every unhandled exception on the window's thread leaves a crash report; it stays unhandled.
            DispatcherUnhandledException += (_, args) => CrashReportCollector.CaptureCrashReport(args.Exception, "DispatcherUnhandledException");

            var license = new LicenseManager();
            if (!license.Check().IsValid && new LicenseWindow(license).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
