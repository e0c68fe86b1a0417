/*
 * Adds +40 when the context shows fullscreen presentation, either through the direct-flip flag or
 * through a present-mode string containing "hardware", "direct flip" or "legacy flip", compared
 * case-insensitively. It never short-circuits. On its own, 40 meets the Medium threshold and is
 * exactly the score the state machine needs to enter a game.
 */
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;

namespace BrinoRio.Core.Engine.Providers
{
    public class FullscreenScoreProvider : IGameScoreProvider
    {
        public string Name => "FullscreenScoreProvider";
        public int Priority => 3;
        public bool CanShortCircuit => false;

        public Task<ScoreContribution> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            // The flag is checked first, so when both signals are present the reason names the
            // flag rather than the mode.
            if (context.IsFullscreenDirectFlip)
            {
                return Task.FromResult(ScoreContribution.Hit(40, "+40 Fullscreen Exclusive / Direct Flip", false));
            }

            if (!string.IsNullOrEmpty(context.PresentMode))
            {
                string mode = context.PresentMode.ToLowerInvariant();
                if (mode.Contains("hardware") || mode.Contains("direct flip") || mode.Contains("legacy flip"))
                {
                    return Task.FromResult(ScoreContribution.Hit(40, "+40 Fullscreen Direct Flip (" + context.PresentMode + ")", false));
                }
            }

            return Task.FromResult(ScoreContribution.Empty);
        }
    }
}
