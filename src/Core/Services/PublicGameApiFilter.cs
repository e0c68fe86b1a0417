/*
 * Upgrades a detection result to "Verified" confidence when the executable name finds a match in
 * the Steam store search. Positive answers are cached and persisted as JSON under the local
 * application data folder. The single shared instance creates that folder and loads the cache when
 * it is constructed. A cache hit answers without a network call, while a miss queries the store
 * under a short timeout, and request and parsing failures leave the result unchanged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BrinoRio.Core.Engine.Models;

namespace BrinoRio.Core.Services
{
    /// <summary>
    /// One cached lookup, keyed by the bare executable file name.
    /// </summary>
    public class GameCacheEntry
    {
        public string Executable { get; set; } = string.Empty;
        public bool IsVerifiedGame { get; set; }
        public DateTime CachedAtUtc { get; set; } = DateTime.UtcNow;
    }

    public class PublicGameApiFilter
    {
        private static readonly PublicGameApiFilter _instance = new PublicGameApiFilter();
        public static PublicGameApiFilter Instance => _instance;

        private readonly string _cacheFilePath;
        /// <summary>
        /// Keys compare case-insensitively, so names differing only in case share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, GameCacheEntry> _cache = new ConcurrentDictionary<string, GameCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _httpClient = new HttpClient();

        private PublicGameApiFilter()
        {
            // This timeout caps every request at 500 ms, and ValidateAsync also cancels its own
            // request after 300 ms.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(500);
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            _cacheFilePath = Path.Combine(dataDir, "games_cache.json");

            LoadCache();
        }

        private void LoadCache()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    // A missing, unreadable or malformed file leaves the cache empty. A later
                    // entry for the same executable replaces an earlier one.
                    List<GameCacheEntry>? entries = JsonSerializer.Deserialize<List<GameCacheEntry>>(json);
                    if (entries != null)
                    {
                        foreach (GameCacheEntry entry in entries)
                        {
                            _cache[entry.Executable] = entry;
                        }
                    }
                }
            }
            catch { }
        }

        private void SaveCache()
        {
            try
            {
                // Each save rewrites the whole file from a snapshot of all entries. Write errors
                // are ignored, so the in-memory cache can hold entries the file lacks.
                string json = JsonSerializer.Serialize(new List<GameCacheEntry>(_cache.Values), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_cacheFilePath, json);
            }
            catch { }
        }

        public async Task ValidateAsync(GameEvaluationContext context, GameDetectionResult result)
        {
            // Null inputs or a blank name leave the result untouched.
            if (context == null || string.IsNullOrWhiteSpace(context.ExecutableName) || result == null) return;

            string exe = Path.GetFileName(context.ExecutableName.Trim());

            // Check cache first
            if (_cache.TryGetValue(exe, out GameCacheEntry? cachedEntry))
            {
                // A cached entry that is not a verified game also returns early, so no query is
                // made for that name.
                if (cachedEntry.IsVerifiedGame)
                {
                    result.Confidence = "Verified";
                }
                return;
            }

            // Query Steam Store API search
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(300);
                
                // Example: "My_Game.exe" is searched as "My Game".
                string searchTerm = exe.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Replace("_", " ");
                string requestUrl = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(searchTerm) + "&l=english&cc=US";

                HttpResponseMessage response = await _httpClient.GetAsync(requestUrl, cts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using JsonDocument doc = JsonDocument.Parse(responseContent);
                    
                    if (doc.RootElement.TryGetProperty("total", out JsonElement totalElement))
                    {
                        int total = totalElement.GetInt32();
                        // Any nonzero result count counts as a match, without comparing the
                        // returned titles to the name. The label replaces whatever confidence the
                        // score produced.
                        if (total > 0)
                        {
                            result.Confidence = "Verified";
                            
                            // Cache successful match
                            GameCacheEntry newEntry = new GameCacheEntry
                            {
                                Executable = exe,
                                IsVerifiedGame = true
                            };
                            // Only successful matches are cached, so a name that finds no match,
                            // or whose request fails, is queried again on every call.
                            _cache[exe] = newEntry;
                            SaveCache();
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
        }
    }
}
