using System.Text.Json;
using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class WallpaperStateTests
{
    /// <summary>
    /// This is the live per-user state file, so running these tests overwrites it.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "wallpaper_state.json");

    [Fact]
    public void SavedStateLoadsBackFromItsFile()
    {
        var state = new WallpaperState
        {
            Enabled = true,
            ActiveTheme = "win_nordic_monolith",
            MultiMonitorMode = "span",
            TargetMonitor = "1",
            CustomX = 12.5,
            CustomMetricsJson = "[\"cpu_temp\",\"fps\"]",
            OriginalWallpaperPath = @"C:\Users\a\ferias.jpg"
        };
        state.MonitorBackups.Add(new MonitorWallpaperBackup { MonitorDeviceId = @"\\?\DISPLAY#1", OriginalPath = @"C:\Users\a\ferias.jpg", OriginalSha256 = "ab12", BackupPath = "original_ab12.jpg", AppliedDraneDexSha256 = "cd34" });

        state.Save();

        Assert.True(File.Exists(FilePath));
        // Comparing serialized JSON checks every saved property, including the nested backup list.
        Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(WallpaperState.Load()));
    }

    [Theory]
    [InlineData("{ \"Enabled\": tru")]
    [InlineData("null")]
    public void UnreadableFileLoadsTheDefaults(string content)
    {
        // The folder may not exist yet on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, content);

        Assert.Equal(JsonSerializer.Serialize(new WallpaperState()), JsonSerializer.Serialize(WallpaperState.Load()));
    }
}
