using BrinoRio.Core.Services;
using Xunit;

namespace BrinoRio.Tests;

public class ConfigListManagerTests
{
    [Fact]
    public void ExeEntriesMatchExactlyAndKeywordsComeBackAsTheMatchedKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "game_allowlist.json"), "[\"Cyberpunk2077.exe\", \"Valorant\"]");
        File.WriteAllText(Path.Combine(dir, "game_blocklist.json"), "[\"obs64.exe\", \"overlay\"]");
        var lists = new ConfigListManager();

        // Entries ending in ".exe" match the whole file name, ignoring case, and give no key back.
        Assert.True(lists.IsAllowlisted("cyberpunk2077.EXE", out string? exactKey));
        Assert.Null(exactKey);
        // Other entries match as case-insensitive substrings of the path, and come back as written
        // in the list.
        Assert.True(lists.IsAllowlisted("games/VALORANT-Win64-Shipping.exe", out string? keyword));
        Assert.Equal("Valorant", keyword);
        // An exe entry does not match a longer file name that starts with it.
        Assert.False(lists.IsAllowlisted("Cyberpunk2077Launcher.exe", out string? none));
        Assert.Null(none);

        Assert.True(lists.IsBlocklisted("OBS64.exe", out _));
        Assert.True(lists.IsBlocklisted("steam_overlay_ui.exe", out string? blockKey));
        Assert.Equal("overlay", blockKey);
        Assert.False(lists.IsBlocklisted("Cyberpunk2077.exe", out _));
    }
}
