/*
 * Tracks whether the foreground process is a game across successive detections, moving between
 * DESKTOP, GAME and SUSPENDED. Entering GAME needs a score of 40 and locks onto that process id,
 * but staying needs only 30, so a score that dips between the two does not drop the game.
 * SUSPENDED is a grace period: the locked process can resume it, and otherwise it ends after three
 * seconds and the session closes. The timeout is checked only when Update runs, so Update must be
 * called repeatedly.
 */
using System;
using BrinoRio.Core.Engine.Models;
using BrinoRio.Core.Services;

namespace BrinoRio.Core.Engine
{
    public class GameStateMachine
    {
        private GameSessionState _currentState = GameSessionState.DESKTOP;
        private string _lastGameName = "DESKTOP";
        private string _lastRawGameName = "DESKTOP";
        private uint? _lockedPid = null;
        private DateTime _suspendedStartUtc = DateTime.MinValue;
        /// <summary>
        /// Seconds a suspended game waits for its locked process to return before the session ends.
        /// </summary>
        private const double SuspendedTimeoutSeconds = 3.0;

        public BrinoRio.Core.Models.GameSession? ActiveSession { get; private set; }
        public GameSessionState CurrentState => _currentState;
        public uint? LockedPid => _lockedPid;
        /// <summary>
        /// Both name properties report "DESKTOP" whenever the state is DESKTOP, whatever the stored
        /// fields hold.
        /// </summary>
        public string CurrentGameName => _currentState == GameSessionState.DESKTOP ? "DESKTOP" : _lastGameName;
        public string CurrentRawGameName => _currentState == GameSessionState.DESKTOP ? "DESKTOP" : _lastRawGameName;

        public GameSessionState Update(GameDetectionResult detection, GameEvaluationContext context)
        {
            DateTime currentUtc = DateTime.UtcNow;

            switch (_currentState)
            {
                case GameSessionState.DESKTOP:
                    if (detection.Score >= 40)
                    {
                        _currentState = GameSessionState.GAME;
                        _lockedPid = context.ProcessId;
                        _lastRawGameName = detection.RawGameName;
                        // The alias becomes the display name, and the raw name is kept separately
                        // for the session record.
                        _lastGameName = GameAliasManager.Instance.GetAlias(detection.RawGameName);
                        StartNewSession(context, detection);
                    }
                    break;

                case GameSessionState.GAME:
                    if (context.ProcessId == _lockedPid)
                    {
                        if (detection.Score < 30)
                        {
                            _currentState = GameSessionState.SUSPENDED;
                            _suspendedStartUtc = currentUtc;
                        }
                        else if (ActiveSession != null)
                        {
                            // LastFps is truncated to an int, while the peak check compares the
                            // unrounded value before truncating it.
                            ActiveSession.LastFps = (int)context.CurrentFps;
                            if (context.CurrentFps > ActiveSession.PeakFps)
                                ActiveSession.PeakFps = (int)context.CurrentFps;
                        }
                    }
                    else
                    {
                        // Any other process in the foreground suspends the game at once, whatever
                        // its own score.
                        _currentState = GameSessionState.SUSPENDED;
                        _suspendedStartUtc = currentUtc;
                    }
                    break;

                case GameSessionState.SUSPENDED:
                    // Resuming keeps the existing ActiveSession, so a short suspension does not
                    // split one play session in two.
                    if (context.ProcessId == _lockedPid && detection.Score >= 30)
                    {
                        _currentState = GameSessionState.GAME;
                        _suspendedStartUtc = DateTime.MinValue;
                    }
                    else if ((currentUtc - _suspendedStartUtc).TotalSeconds >= SuspendedTimeoutSeconds)
                    {
                        // Example: a game suspended at 0 s stays SUSPENDED on an update at 2.9 s
                        // and returns to DESKTOP on one at 3.1 s. A different high-scoring process
                        // can start a game only on a later update made in DESKTOP.
                        EndSession();
                        _currentState = GameSessionState.DESKTOP;
                        _lockedPid = null;
                        _lastGameName = "DESKTOP";
                        _lastRawGameName = "DESKTOP";
                    }
                    break;
            }

            // The detection result is stamped with the state after this update.
            detection.State = _currentState;
            return _currentState;
        }

        private void StartNewSession(GameEvaluationContext context, GameDetectionResult detection)
        {
            // Any earlier session is closed first, so only one session is active at a time.
            EndSession();
            ActiveSession = new BrinoRio.Core.Models.GameSession
            {
                SessionId = Guid.NewGuid().ToString(),
                ProcessId = context.ProcessId,
                RawGameName = detection.RawGameName,
                GameName = _lastGameName,
                ExecutablePath = context.ExecutablePath,
                CompanyName = context.CompanyName,
                StartTime = DateTime.UtcNow,
                CurrentState = GameSessionState.GAME
            };
        }

        private void EndSession()
        {
            if (ActiveSession != null)
            {
                // Only the reference held here is cleared. A caller still holding the session
                // object sees its end time and its DESKTOP state.
                ActiveSession.EndTime = DateTime.UtcNow;
                ActiveSession.CurrentState = GameSessionState.DESKTOP;
                ActiveSession = null;
            }
        }
    }
}
