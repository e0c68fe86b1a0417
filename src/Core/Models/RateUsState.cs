namespace BrinoRio.Core.Models;

/// <summary>
/// What the rate-us and achievement flow remembers, kept in rate_us.json. Dates are Unix
/// milliseconds; 0 means never.
/// </summary>
public class RateUsState
{
    public long FirstUseDateMs { get; set; }
    public long TotalTimeAccumulatedMs { get; set; }
    public long LastInviteShownDateMs { get; set; }
    public int SuccessfulSessions { get; set; }
    public int QualifiedSessionsSinceLastInvite { get; set; }
    public int PromptCountYear { get; set; }
    public int PromptCountThisYear { get; set; }
    public int NotNowClickCount { get; set; }
    public bool AchievementThemeClaimed { get; set; }
    public string? AchievementThemeSku { get; set; }
    public bool HasRatedStore { get; set; }
    public bool HasSentSupportFeedback { get; set; }
}
