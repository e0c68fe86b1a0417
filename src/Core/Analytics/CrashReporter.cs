namespace BrinoRio.Core.Analytics;

/// <summary>
/// Reports fatal exceptions as analytics events. Both the entry point and the application call
/// Initialize; the handler is hooked only once.
/// </summary>
public static class CrashReporter
{
    private static int _initialized;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex) ReportFatalException(ex, "Unhandled_Exception");
        };
    }

    /// <summary>
    /// The process is usually about to end, so the send is waited for, 3 seconds at most.
    /// </summary>
    public static void ReportFatalException(Exception ex, string context)
    {
        try
        {
            GlobalAnalytics.SendEventAsync("fatal_exception", new { context, exception = ex.GetType().Name, message = ex.Message })
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
    }
}
