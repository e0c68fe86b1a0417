/*
 * Adds +30 when the executable looks like a known game: either the alias manager maps it to a
 * different name, or its lowercased name contains one of a fixed set of title fragments. The two
 * tests are exclusive, so the provider adds at most 30, and it never short-circuits. Combined with
 * the fullscreen +40, a hit lifts the total to 70, which is High.
 */
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;
using BrinoRio.Core.Services;

namespace BrinoRio.Core.Engine.Providers
{
    public class KnownGameScoreProvider : IGameScoreProvider
    {
        public string Name => "KnownGameScoreProvider";
        public int Priority => 4;
        public bool CanShortCircuit => false;

        public Task<ScoreContribution> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(context.ExecutableName))
            {
                return Task.FromResult(ScoreContribution.Empty);
            }

            string alias = GameAliasManager.Instance.GetAlias(context.ExecutableName);
            // Only an alias that differs from the executable name, ignoring case, counts as a
            // match.
            if (!string.Equals(alias, context.ExecutableName, System.StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(ScoreContribution.Hit(30, "+30 Known Game Alias (" + alias + ")", false));
            }

            string lower = context.ExecutableName.ToLowerInvariant();
            // These are plain substring tests on the whole lowercased name, so "mygame.exe"
            // matches through "game". The reason quotes the name in its original case.
            if (lower.Contains("game") || lower.Contains("craft") || lower.Contains("duty") || lower.Contains("cyberpunk") || 
                lower.Contains("gta") || lower.Contains("valheim") || lower.Contains("league") || lower.Contains("valorant") || 
                lower.Contains("counterstrike") || lower.Contains("csgo") || lower.Contains("cs2") || lower.Contains("overwatch") || 
                lower.Contains("fortnite") || lower.Contains("dota") || lower.Contains("roblox") || lower.Contains("genshin") || 
                lower.Contains("fifa") || lower.Contains("eafc"))
            {
                return Task.FromResult(ScoreContribution.Hit(30, "+30 Known Game Title Pattern (" + context.ExecutableName + ")", false));
            }

            return Task.FromResult(ScoreContribution.Empty);
        }
    }
}
