/*
 * Holds a flat snapshot of hardware, privilege, network and app status that other code fills in
 * and reads back through `IHardwareDiagnosticsService`. All the fields except `ErrorLog` and
 * `RecentLogs` are plain settable values that no logic here touches. `SetExternalDiagnostics` is
 * the only method, and it copies three outside check results into their flags.
 */
namespace BrinoRio.Core.Providers;

public class SensorDiagnostics : IHardwareDiagnosticsService
{
    public bool CpuDetected { get; set; }
    public bool GpuDetected { get; set; }
    public bool RamDetected { get; set; }
    public bool Ring0Loaded { get; set; }
    public string Ring0Error { get; set; } = "";
    public bool MotherboardDetected { get; set; }
    public bool AdminPrivileges { get; set; }
    public bool FirewallOpen { get; set; }
    public bool WebsocketRunning { get; set; }
    public bool FpsHookWorking { get; set; }
    public int HealthScore { get; set; }
    public string CpuName { get; set; } = "";
    public string GpuName { get; set; } = "";
    public List<string> ErrorLog { get; set; } = new List<string>();
    public int OpenAttempts { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool LiteMode { get; set; }
    public string OsVersion { get; set; } = "";
    public string PrimaryResolution { get; set; } = "";
    /// <summary>
    /// Starts at 1 rather than 0, so a reader that never sets it still sees one monitor.
    /// </summary>
    public int MonitorCount { get; set; } = 1;
    public bool PerformanceMode { get; set; }
    public string ComputerManufacturer { get; set; } = "";
    public string ComputerModel { get; set; } = "";
    public string InstallerType { get; set; } = "Executável Clássico";
    /// <summary>
    /// Evaluated once when the instance is created; if the executing assembly reports no version,
    /// the fixed fallback string is used instead.
    /// </summary>
    public string ServerVersion { get; set; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.1.48.0";
    public bool OverlayEnabled { get; set; } = true;
    public string ServerUptime { get; set; } = "";
    public string ActiveGame { get; set; } = "Nenhum jogo detectado";
    public List<string> RecentLogs { get; set; } = new List<string>();

    /// <summary>
    /// The checks made outside the sensors: the firewall rule, a phone on the WebSocket, and
    /// PresentMon beside the program (the FPS capture).
    /// </summary>
    public void SetExternalDiagnostics(bool firewallOk, bool phoneConnected, bool presentMonInstalled)
    {
        FirewallOpen = firewallOk;
        WebsocketRunning = phoneConnected;
        FpsHookWorking = presentMonInstalled;
        // Stamped with local time (`DateTime.Now`, not UTC) on every call, even when all three
        // values are unchanged.
        LastUpdated = DateTime.Now;
    }
}
