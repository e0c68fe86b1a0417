using System.Text.Json.Serialization;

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
/// The live wallpaper as the panel last saved it. TargetMonitor is a screen index and SensorScale
/// a plain number, as the panel sends them.
/// </summary>
public class WallpaperEngineSettings
{
    public bool IsEnabled { get; set; } = false;
    public string? ActiveTheme { get; set; } = "wallpaper_v5";
    public string? Resolution { get; set; } = "1080p";
    public string? MultiMonitorMode { get; set; } = "same";
    public int TargetMonitor { get; set; } = 0;
    public int SensorScale { get; set; } = 8;
    public string? SensorPosition { get; set; } = "tr";
}

/// <summary>
/// One device's stream preferences; the entry "default" applies to any device.
/// </summary>
public class DeviceConfig
{
    public string? PreferredHeight { get; set; } = null;
    public bool PreferFps60 { get; set; } = false;
}

/// <summary>
/// What the user answered in the panel's rating dialog.
/// </summary>
public class RateUsFeedback
{
    public bool HasRatedStore { get; set; } = false;
    public string? Feedback { get; set; } = null;
}

/// <summary>
/// The server's two modes: Standard when it runs as a plain user, Advanced when it runs elevated
/// (sensors through PawnIO, FPS through PresentMon).
/// </summary>
public enum ServerMode
{
    Standard,
    Advanced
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

    public WallpaperEngineSettings WallpaperEngineSettings { get; set; } = new WallpaperEngineSettings();
    public OverlaySettings OverlaySettings { get; set; } = new OverlaySettings();
    public Dictionary<string, DeviceConfig> DeviceConfigs { get; set; } = new Dictionary<string, DeviceConfig> { ["default"] = new DeviceConfig() };

    public RateUsFeedback RateUsState { get; set; } = new RateUsFeedback();
    /// <summary>
    /// The SKU of the achievement theme claimed from the panel, null while none is.
    /// </summary>
    public string? RateUsClaimState { get; set; } = null;
    public bool ShowRateUsPopup { get; set; } = true;
    public bool CompletedFirstRun { get; set; } = false;
    public bool CompletedAndroidFirstRun { get; set; } = false;

    // TV / dock mode
    public bool IsTvModeActive { get; set; } = false;
    public bool PreferUdpTurbo { get; set; } = true;
    public bool IsDockMode { get; set; } = false;
    public string DockPreference { get; set; } = "DOCK_PC";
    public bool IsAutoDockDetection { get; set; } = true;
    public int WebPort { get; set; } = 55101;

    /// <summary>
    /// "Google_Play" or "Galaxy_Store" send the panel's store and rating links there; anything
    /// else, null included, means the Microsoft Store.
    /// </summary>
    public string? CurrentProvider { get; set; } = null;

    public bool IsTurboGameSubscriber { get; set; } = false;
    public string TurboGameSubId { get; set; } = "";
    public string TurboGameEmail { get; set; } = "";
    public string TurboGameWhatsApp { get; set; } = "";

    /// <summary>
    /// Follows the process's elevation, so it is never written to config.json.
    /// </summary>
    [JsonIgnore]
    public ServerMode CurrentMode => Environment.IsPrivilegedProcess ? ServerMode.Advanced : ServerMode.Standard;
}
