namespace BrinoRio.Core.Models;

/// <summary>
/// Style of one overlay line. DecimalPlaces applies to the values the overlay formats itself.
/// </summary>
public record SensorConfig(bool Enabled, string Color, double FontSize, string ShadowStyle, int DecimalPlaces, string FontFamily, string FontWeight);

/// <summary>
/// The overlay's per-sensor styles, keyed by the sensor names the overlay window reads.
/// </summary>
public class OverlayConfig
{
    private static readonly string[] SensorKeys =
    {
        "fps", "fps_1_low", "fps_01_low", "frame_time", "present_latency", "game_name",
        "gpu_load", "gpu_temp", "gpu_hotspot", "gpu_clock", "gpu_power", "gpu_vram_used", "gpu_vram_total", "gpu_fan",
        "cpu_load", "cpu_max_core", "cpu_temp", "cpu_clock", "cpu_power",
        "ram_used", "ram_percent", "disk_read", "disk_write"
    };

    /// <summary>
    /// The sensors shown with a fraction: milliseconds and gigabytes.
    /// </summary>
    private static readonly HashSet<string> OneDecimalKeys = new HashSet<string> { "frame_time", "present_latency", "gpu_vram_used", "gpu_vram_total", "ram_used" };

    public Dictionary<string, SensorConfig> Sensors { get; set; } = new Dictionary<string, SensorConfig>();

    /// <summary>
    /// Every sensor on. "Cyberpunk" draws outlined yellow text; any other profile draws white
    /// text with a shadow.
    /// </summary>
    public static OverlayConfig CreateDefault(string profileName)
    {
        bool cyberpunk = string.Equals(profileName, "Cyberpunk", StringComparison.OrdinalIgnoreCase);
        var config = new OverlayConfig();
        foreach (string key in SensorKeys)
        {
            config.Sensors[key] = new SensorConfig(
                Enabled: true,
                Color: cyberpunk ? "#FCEE0A" : "#FFFFFF",
                FontSize: 14,
                ShadowStyle: cyberpunk ? "Outline" : "Shadow",
                DecimalPlaces: OneDecimalKeys.Contains(key) ? 1 : 0,
                FontFamily: "Segoe UI",
                FontWeight: "Bold");
        }
        return config;
    }
}
