/*
 * Starts the application: after the base startup it calls TraceHelper.Start with the log name
 * LicenseManager.log, then creates and shows the main window.
 */
namespace LicenseManager
{
    using System.Windows;
    using LicenseManager.Helper;

    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            TraceHelper.Start("LicenseManager.log");
            new MainWindow().Show();
        }
    }
}
