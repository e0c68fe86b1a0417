using System.Diagnostics;
using System.ServiceProcess;

namespace BrinoRio.Core.Bootstrap;

/// <summary>
/// The PawnIO driver, through which the sensors read CPU temperatures: its state, its silent
/// install from the setup beside the program, and the reboot an install may leave pending.
/// </summary>
public static class PawnIoInstaller
{
    private const string DriverPath = @"C:\Program Files\PawnIO\PawnIO.sys";

    /// <summary>
    /// Written by an install after which the driver is not loaded: Windows must restart first.
    /// </summary>
    private const string RestartMarkerPath = @"C:\Windows\System32\restart_required";

    public static bool IsIntelCpu() =>
        Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")?.Contains("GenuineIntel", StringComparison.OrdinalIgnoreCase) == true;

    public static bool IsPawnIoInstalled() => File.Exists(DriverPath);

    /// <summary>
    /// The driver's service runs, so the kernel has loaded it.
    /// </summary>
    public static bool IsPawnIoDeviceWorking()
    {
        try
        {
            using var service = new ServiceController("PawnIO");
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            // No such service: the driver is not installed.
            return false;
        }
    }

    /// <summary>
    /// A reboot is owed while the marker exists, was written since Windows last started, and no
    /// CPU temperature shows the driver working. Otherwise the marker is spent and removed.
    /// </summary>
    public static bool IsRebootRequired(bool cpuTempWorking)
    {
        if (!File.Exists(RestartMarkerPath)) return false;

        DateTime lastBootUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        if (!cpuTempWorking && File.GetLastWriteTimeUtc(RestartMarkerPath) > lastBootUtc) return true;

        try { File.Delete(RestartMarkerPath); } catch { }
        return false;
    }

    /// <summary>
    /// Runs PawnIO_setup.exe from beside the program without any window, when it is there, and
    /// leaves the reboot marker when the driver is installed but not loaded.
    /// </summary>
    public static async Task InstallPawnIoSilentlyAsync()
    {
        string setupPath = Path.Combine(AppContext.BaseDirectory, "PawnIO_setup.exe");
        if (!File.Exists(setupPath)) return;

        using (var setup = Process.Start(new ProcessStartInfo(setupPath, "-install -silent") { UseShellExecute = false, CreateNoWindow = true }))
        {
            if (setup != null) await setup.WaitForExitAsync();
        }

        if (IsPawnIoInstalled() && !IsPawnIoDeviceWorking())
        {
            File.WriteAllText(RestartMarkerPath, DateTime.Now.ToString("O"));
        }
    }
}
