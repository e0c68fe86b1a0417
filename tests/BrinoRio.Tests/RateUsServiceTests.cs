using System.Text.Json;
using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class RateUsServiceTests
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "rate_us.json");

    private static JsonElement SavedState() => JsonDocument.Parse(File.ReadAllText(StatePath)).RootElement;

    /// <summary>
    /// RateUsService is one instance per process that reads rate_us.json once, so the state it
    /// starts from is written before it is first used: one qualifying session, nothing claimed.
    /// </summary>
    [Fact]
    public void ThemeIsClaimedOnceWhenEligibleAndAStoreRatingEndsTheInvites()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, "{\"SuccessfulSessions\":1}");
        var rateUs = RateUsService.Instance;

        // Under ten minutes a session adds its time but does not qualify.
        rateUs.OnSessionCompleted(true, 5 * 60 * 1000);
        Assert.Equal(1, SavedState().GetProperty("SuccessfulSessions").GetInt32());
        Assert.Equal(5 * 60 * 1000, SavedState().GetProperty("TotalTimeAccumulatedMs").GetInt64());

        Assert.True(rateUs.ClaimAchievementTheme("theme_gold"));
        Assert.False(rateUs.ClaimAchievementTheme("theme_silver"));
        Assert.Equal("theme_gold", rateUs.AchievementClaimedSku);
        Assert.False(rateUs.IsAchievementEligible);

        // The second qualifying session would show the first invite of the year; once the store
        // was rated, it only counts (an invite would reach for the window and throw here).
        rateUs.SetRatedStore();
        rateUs.OnSessionCompleted(true, 11 * 60 * 1000);
        Assert.Equal(2, SavedState().GetProperty("SuccessfulSessions").GetInt32());
        Assert.Equal(0, SavedState().GetProperty("PromptCountThisYear").GetInt32());
    }
}
