/*
 * Gives +100 and asks to short-circuit when the configured allowlist matches the executable name,
 * adding the matched key to the reason when one is returned. Because this provider has the lowest
 * Priority and can short-circuit, a hit stops the engine before any other provider runs, the
 * blocklist included.
 */
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;
using BrinoRio.Core.Services;

namespace BrinoRio.Core.Engine.Providers
{
    public class AllowlistScoreProvider : IGameScoreProvider
    {
        public string Name => "AllowlistScoreProvider";
        public int Priority => 1;
        public bool CanShortCircuit => true;

        public Task<ScoreContribution> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            if (ConfigListManager.Instance.IsAllowlisted(context.ExecutableName, out string? fuzzyKey))
            {
                string msg = !string.IsNullOrEmpty(fuzzyKey) ? "+100 Allowlisted Game (" + fuzzyKey + ")" : "+100 Allowlisted Game";
                return Task.FromResult(ScoreContribution.Hit(100, msg, true));
            }
            return Task.FromResult(ScoreContribution.Empty);
        }
    }
}
