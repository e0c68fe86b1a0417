namespace BrinoRio;

/// <summary>
/// Every toggle defaults off except AdvancedAlertsEnabled. Each *Max is an upper limit, while
/// FpsLowMin is a lower limit.
/// </summary>
public class SentinelConfig
{
    public bool AlertsEnabled { get; set; } = false;
    public bool VibrateEnabled { get; set; } = false;
    public bool SoundEnabled { get; set; } = false;
    public bool VisualAlertEnabled { get; set; } = false;

    public bool CpuTempEnabled { get; set; } = false;
    public bool GpuTempEnabled { get; set; } = false;
    public bool FpsLowEnabled { get; set; } = false;

    public bool GpuHotspotEnabled { get; set; } = false;
    public bool VramUsageEnabled { get; set; } = false;
    public bool RamUsageEnabled { get; set; } = false;
    public bool AdvancedAlertsEnabled { get; set; } = true;

    public bool FrameTimeEnabled { get; set; } = false;
    public bool CpuPowerEnabled { get; set; } = false;
    public bool GpuPowerEnabled { get; set; } = false;

    public int CpuTempMax { get; set; } = 85;
    public int GpuTempMax { get; set; } = 85;
    public int FpsLowMin { get; set; } = 30;
    public int GpuHotspotMax { get; set; } = 95;
    public int VramUsageMax { get; set; } = 90;
    public int RamUsageMax { get; set; } = 90;
    /// <summary>
    /// 1000 ms / 60 frames ≈ 16.7 ms, stored truncated as 16.
    /// </summary>
    public int FrameTimeMax { get; set; } = 16; // 60 FPS
    public int CpuPowerMax { get; set; } = 150;
    public int GpuPowerMax { get; set; } = 300;
}

/// <summary>
/// Each new instance starts with these defaults. SentinelSettings starts non-null but its setter
/// accepts null.
/// </summary>
public class AppConfig
{
    public bool StartMinimized { get; set; } = false;
    public bool AutoStart { get; set; } = false;
    public bool AutoStartMigratedV2 { get; set; } = false;
    public bool HasSentOnboarding { get; set; } = false;
    public bool HasShownReadyToast { get; set; } = false;
    public string? PendingFixGameName { get; set; } = null;
    public long PendingFixStartTimeMs { get; set; } = 0;
    public bool EnableGameHistory { get; set; } = false;
    /// <summary>
    /// Runs DetectSystemLanguage every time an AppConfig is constructed.
    /// </summary>
    public string Language { get; set; } = BrinoRio.MainWindow.DetectSystemLanguage();
    /// <summary>
    /// Units differ by name: the *Ms fields are milliseconds and the *UtcTicks fields are ticks.
    /// Convert before comparing them.
    /// </summary>
    public long LastUpdateNotificationDateMs { get; set; } = 0;
    public string LastUpdateNotificationVersion { get; set; } = "";
    public string ActiveTheme { get; set; } = "theme_classic";
    public string ActiveWebTheme { get; set; } = "web_cyber_clean";
    public string ActiveWebPalette { get; set; } = "default";
    public string CustomThemesListJson { get; set; } = "[]";
    public string? ActiveCustomThemeJson { get; set; } = null;
    public string OverlayHotkey { get; set; } = "F10";
    public SentinelConfig SentinelSettings { get; set; } = new SentinelConfig();
    public long LastClientConnectedUtcTicks { get; set; } = 0;
    public long LastInactivityToastUtcTicks { get; set; } = 0;
    public bool HasConnectedAtLeastOnce { get; set; } = false;
    public long FirstInstallUtcTicks { get; set; } = 0;
    public bool EnableInactivityReminder { get; set; } = false;

    // Safety & Recovery Toggles
    public bool RebootPendingCpuTemp { get; set; } = false;
}
