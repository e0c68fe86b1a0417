/*
 * Adds +10 when the lowercased executable path contains the name of a common game-launcher library
 * folder, and nothing when the path is null or empty. It never short-circuits. The amount only
 * tips a borderline total: +30 from a known game plus +10 here reaches the Medium threshold of 40,
 * while +10 alone stays Low.
 */
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;

namespace BrinoRio.Core.Engine.Providers
{
    public class PathScoreProvider : IGameScoreProvider
    {
        public string Name => "PathScoreProvider";
        public int Priority => 6;
        public bool CanShortCircuit => false;

        public Task<ScoreContribution> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(context.ExecutablePath))
            {
                return Task.FromResult(ScoreContribution.Empty);
            }

            string pathLower = context.ExecutablePath.ToLowerInvariant();
            if (pathLower.Contains("steamapps") || pathLower.Contains("epic games") || pathLower.Contains("xboxgames") || 
                pathLower.Contains("gog galaxy") || pathLower.Contains("ubisoft") || pathLower.Contains("ea games") || 
                pathLower.Contains("riot games"))
            {
                return Task.FromResult(ScoreContribution.Hit(10, "+10 Game Launcher Directory Path", false));
            }

            return Task.FromResult(ScoreContribution.Empty);
        }
    }
}
