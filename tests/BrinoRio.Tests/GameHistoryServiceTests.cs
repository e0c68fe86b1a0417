using System.Globalization;
using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class GameHistoryServiceTests
{
    /// <summary>
    /// Dates are written as dd/MM/yyyy HH:mm in the invariant culture, and every session lasts 30
    /// minutes.
    /// </summary>
    private static GameSessionDetail Session(string id, DateTime start, double fps) => new GameSessionDetail
    {
        SessionId = id,
        Date = start.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
        DurationMinutes = 30,
        Fps = fps
    };

    [Fact]
    public async Task RecordsSummarisesAndDeletesSessions()
    {
        var history = new GameHistoryService();
        // The history is persisted, so it is cleared first so that sessions from other runs do not
        // count.
        history.ClearHistory();
        history.RecordSession("Hollow Knight", Session("s1", DateTime.Now.AddHours(-3), 100));
        history.RecordSession("Hollow Knight", Session("s2", DateTime.Now.AddHours(-1), 140));

        var game = Assert.Single((await history.GetSummaryAsync(true)).Games);
        Assert.Equal(2, game.SessionCount);
        // The average is (100 + 140) / 2 = 120, and the total is 2 × 30 = 60 minutes.
        Assert.Equal(120, game.AvgFps);
        Assert.Equal(60, game.TotalPlayTimeMinutes);
        // Sessions are listed newest first.
        Assert.Equal("s2", game.Sessions[0].SessionId);

        history.DeleteSession("s2");
        Assert.Equal(1, (await history.GetSummaryAsync(true)).TotalSessionsCount);

        // Deleting by game name ignores case.
        history.DeleteGameHistory("hollow knight");
        Assert.Empty((await history.GetSummaryAsync(true)).Games);
    }

    [Theory]
    [InlineData("en-US")]
    [InlineData("pt-BR")]
    public async Task PurgeDropsSessionsOlderThanRetentionWhateverTheCulture(string culture)
    {
        var previous = CultureInfo.CurrentCulture;
        // Day 25 cannot be read as a month, so stored dates must parse as dd/MM whatever the
        // current culture.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            var history = new GameHistoryService();
            history.ClearHistory();
            history.RecordSession("Celeste", Session("old", new DateTime(2020, 1, 25, 10, 0, 0), 60));
            history.RecordSession("Celeste", Session("recent", DateTime.Now.AddDays(-2), 60));
            // 31 days is past the 30-day retention. A game with no sessions left drops out of the
            // summary.
            history.RecordSession("Outer Wilds", Session("old2", DateTime.Now.AddDays(-31), 60));

            history.PurgeExpiredHistory(30);

            var game = Assert.Single((await history.GetSummaryAsync(true)).Games);
            Assert.Equal("Celeste", game.GameName);
            Assert.Equal("recent", Assert.Single(game.Sessions).SessionId);
        }
        finally
        {
            // The culture is restored so other tests are unaffected.
            CultureInfo.CurrentCulture = previous;
        }
    }
}
