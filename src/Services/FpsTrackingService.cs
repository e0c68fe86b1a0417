/*
 * Tracks which process counts as the current game and smooths raw FPS readings over the last five
 * samples. UpdateGame switches the tracked name and clears the sample queue whenever the name
 * changes, and falls back to "Desktop" for blank, blocklisted or listed utility processes.
 * SmoothFps then averages into that fresh queue.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BrinoRio.Services
{
    public class FpsTrackingService
    {
        private string _currentGame = "Desktop";
        private readonly Queue<int> _fpsHistory = new Queue<int>();
        private int _currentFps = 0;
        private const int MaxHistory = 5;

        /// <summary>
        /// Matched against the raw process name, which is why the entries carry the .exe extension.
        /// </summary>
        private readonly HashSet<string> _blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dwm.exe", "explorer.exe", "chrome.exe", "msedge.exe", "discord.exe", 
            "steam.exe", "spotify.exe", "taskmgr.exe", "presentmon.exe", 
            "brinorio.exe", "rtss.exe", "msiafterburner.exe"
        };

        public void UpdateGame(string processName)
        {
            // A blank name, a name on the configured blocklist, or a name in the set above all
            // mean no game is active; state is reset only on the change into Desktop.
            if (string.IsNullOrEmpty(processName) || 
                BrinoRio.Core.Services.ConfigListManager.Instance.IsBlocklisted(processName, out _) || 
                _blacklist.Contains(processName))
            {
                if (_currentGame != "Desktop")
                {
                    _currentGame = "Desktop";
                    _fpsHistory.Clear();
                    _currentFps = 0;
                }
                return;
            }

            // Get a clean name without ".exe"
            string cleanName = CleanGameName(processName);
            
            // Un "juego" es todo lo demás. Guardamos qué aplicación está activa.
            if (_currentGame != cleanName)
            {
                _currentGame = cleanName;
                // Switching games drops the old samples so the first averages of the new game do
                // not include the previous game's readings.
                _fpsHistory.Clear(); 
            }
        }

        /// <summary>
        /// A reading of zero or below reports 0 but leaves the queue intact. Otherwise this is a
        /// five-sample moving average: 60, 62, 58, 61, 59 average 60, and a sixth sample of 70
        /// pushes out the 60 so the average becomes 62.
        /// </summary>
        public int SmoothFps(int rawFps)
        {
            if (rawFps <= 0)
            {
                _currentFps = 0;
                return 0;
            }

            _fpsHistory.Enqueue(rawFps);
            if (_fpsHistory.Count > MaxHistory)
            {
                _fpsHistory.Dequeue();
            }

            _currentFps = (int)Math.Round(_fpsHistory.Average());
            return _currentFps;
        }

        public string GetCurrentGame()
        {
            return _currentGame;
        }

        private string CleanGameName(string rawName)
        {
            // Removes the listed suffixes case-insensitively and turns underscores into spaces, so
            // "My_Game-Win64-Shipping.exe" becomes "My Game".
            return rawName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)
                          .Replace("-Win64-Shipping", "", StringComparison.OrdinalIgnoreCase)
                          .Replace("_d3d12", "", StringComparison.OrdinalIgnoreCase)
                          .Replace("_", " ");
        }
    }
}
