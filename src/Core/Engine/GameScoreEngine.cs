/*
 * Runs each registered scoring provider in priority order against one process snapshot, sums the
 * deltas and reasons of the providers that report a hit, and maps the total to a confidence label.
 * A provider can end the run early by asking to short-circuit. A provider that throws is logged
 * and skipped, and the rest still run. The result also carries a display name derived from the
 * executable name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;
using BrinoRio.Core.Services;

namespace BrinoRio.Core.Engine
{
    public class GameScoreEngine
    {
        private readonly GameScoreProviderRegistry _registry;

        public GameScoreEngine(GameScoreProviderRegistry? registry = null)
        {
            _registry = registry ?? new GameScoreProviderRegistry();
        }

        public async Task<GameDetectionResult> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            GameDetectionResult result = new GameDetectionResult
            {
                DetectedAt = DateTime.UtcNow,
                RawGameName = context.ExecutableName,
                CleanGameName = CleanGameName(context.ExecutableName)
            };

            int totalScore = 0;
            List<string> reasons = new List<string>();
            List<string> evaluatedProviders = new List<string>();

            foreach (IGameScoreProvider provider in _registry.GetOrderedProviders())
            {
                // Cancellation, checked between providers or thrown by one, propagates to the caller,
                // unlike provider errors, which are logged and skipped.
                cancellationToken.ThrowIfCancellationRequested();
                // The name is recorded before the call, so a provider that throws still appears in
                // the evaluated list.
                evaluatedProviders.Add(provider.Name);

                try
                {
                    ScoreContribution contribution = await provider.EvaluateAsync(context, cancellationToken).ConfigureAwait(false);
                    // A contribution with an empty reason is ignored, even if its delta is
                    // nonzero. MatchedProvider ends up naming the last provider that hit.
                    if (contribution != null && !string.IsNullOrEmpty(contribution.Reason))
                    {
                        totalScore += contribution.ScoreDelta;
                        reasons.Add(contribution.Reason);
                        result.MatchedProvider = provider.Name;

                        // Both sides must agree: a provider whose CanShortCircuit is false cannot
                        // stop the loop, even if its contribution asks to.
                        if (provider.CanShortCircuit && contribution.ShouldShortCircuit)
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only the caller's own cancellation is rethrown. An
                    // OperationCanceledException raised while the caller's token is not cancelled
                    // falls to the general handler below.
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GameScoreEngine] Error in provider {provider.Name}: {ex.Message}");
                }
            }

            result.Score = totalScore;
            result.Reasons = reasons;
            result.EvaluatedProviders = evaluatedProviders;

            // Totals of 60 or more are High, 40 to 59 are Medium, and anything lower is Low. An
            // allowlisted executable is High whatever its score. Example: +40 fullscreen and +30
            // known game make 70, which is High. +40 alone, or +30 and +10, make 40, which is
            // Medium.
            if (totalScore >= 60 || ConfigListManager.Instance.IsAllowlisted(context.ExecutableName, out _))
            {
                result.Confidence = "High";
            }
            else if (totalScore >= 40)
            {
                result.Confidence = "Medium";
            }
            else
            {
                result.Confidence = "Low";
            }

            return result;
        }

        private string CleanGameName(string rawName)
        {
            // A null or empty name maps to the same "DESKTOP" label the state machine uses when no
            // game is running.
            if (string.IsNullOrEmpty(rawName)) return "DESKTOP";
            // Replace removes the text anywhere in the name, case-insensitively, not only at the
            // end.
            string clean = rawName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
            clean = clean.Replace("-Win64-Shipping", "", StringComparison.OrdinalIgnoreCase);
            clean = clean.Replace("-Win32-Shipping", "", StringComparison.OrdinalIgnoreCase);
            clean = clean.Replace("_d3d12", "", StringComparison.OrdinalIgnoreCase);
            // Underscores become spaces, and a name that then contains a space skips the
            // camel-case split below.
            clean = clean.Replace("_", " ");
            if (!clean.Contains(" "))
            {
                var chars = new System.Text.StringBuilder();
                for (int i = 0; i < clean.Length; i++)
                {
                    // A space goes before an uppercase letter whose previous character is not
                    // uppercase, so runs of capitals stay together. Example:
                    // "MyGame-Win64-Shipping.exe" becomes "MyGame" and then "My Game", "ABCGame"
                    // stays unchanged, and "Game2Go" becomes "Game2 Go".
                    if (i > 0 && char.IsUpper(clean[i]) && !char.IsUpper(clean[i - 1]))
                    {
                        chars.Append(' ');
                    }
                    chars.Append(clean[i]);
                }
                clean = chars.ToString();
            }
            return clean.Trim();
        }
    }
}
