using System.Windows;

namespace BrinoRio;

public partial class App : System.Windows.Application
{
    public System.IServiceProvider? ServiceProvider { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Initialize Crash Reporter early to catch startup crashes
        Core.Analytics.CrashReporter.Initialize();
    }

    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
    {
        // Cancel is forced false after the base call, so Windows logoff or shutdown is never held
        // up here.
        base.OnSessionEnding(e);
        // Standard graceful shutdown, do not cancel shutdown/restart
        e.Cancel = false;
    }
}
