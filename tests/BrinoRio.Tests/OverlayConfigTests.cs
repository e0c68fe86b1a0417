using System.Text.Json;
using BrinoRio.Core.Models;
using Xunit;

namespace BrinoRio.Tests;

public class OverlayConfigTests
{
    /// <summary>
    /// These must match the keys the overlay window reads; a key missing from the defaults fails
    /// the test at lookup.
    /// </summary>
    private static readonly string[] OverlayWindowKeys =
    {
        "fps", "fps_1_low", "fps_01_low", "frame_time", "present_latency", "game_name",
        "gpu_load", "gpu_temp", "gpu_hotspot", "gpu_clock", "gpu_power", "gpu_vram_used", "gpu_vram_total", "gpu_fan",
        "cpu_load", "cpu_max_core", "cpu_temp", "cpu_clock", "cpu_power",
        "ram_used", "ram_percent", "disk_read", "disk_write"
    };

    [Fact]
    public void DefaultHoldsEverySensorTheOverlayReadsAndSurvivesTheSettingsFile()
    {
        var config = OverlayConfig.CreateDefault("Cyberpunk");
        var reloaded = JsonSerializer.Deserialize<OverlayConfig>(JsonSerializer.Serialize(config))!;

        foreach (string key in OverlayWindowKeys)
        {
            Assert.True(config.Sensors[key].Enabled, key);
            // Each sensor setting must come back unchanged after a JSON round trip.
            Assert.Equal(config.Sensors[key], reloaded.Sensors[key]);
        }
    }
}
