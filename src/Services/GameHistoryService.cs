/*
 * Keeps a per-game list of session records in one JSON file under the local application data
 * folder and derives summaries from it. Each public operation loads the whole file, changes the
 * in-memory copy and writes it back. When no usable file exists, the load migrates legacy
 * fps_diag_*.csv logs into JSON. Loads and saves take _fileLock, which is reentrant, so the save
 * that migration triggers inside a load does not deadlock. Game names are matched
 * case-insensitively, and ResolveGameTitle supplies display titles from configured titles, aliases
 * or title-casing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace BrinoRio.Services;

public class GameHistoryService
{
    /// <summary>
    /// Created lazily on first access through Instance; the constructor is also public, and every
    /// instance uses the same file path.
    /// </summary>
    private static GameHistoryService? _instance;
    public static GameHistoryService Instance => _instance ?? (_instance = new GameHistoryService());

    private readonly string _logDir;
    private readonly string _historyJsonPath;
    /// <summary>
    /// Load and save each take this lock separately, so a load-modify-save sequence is not one
    /// locked step.
    /// </summary>
    private readonly object _fileLock = new object();

    public GameHistoryService()
    {
        _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
        _historyJsonPath = Path.Combine(_logDir, "game_history.json");
    }

    /// <summary>
    /// Chooses a display title in this order: a fallback label for blank input, a non-blank
    /// allowlist title, an alias that differs from the raw name, then the cleaned name in
    /// current-culture title case. For example, "my_game.exe" with no title or alias becomes "My
    /// Game".
    /// </summary>
    private string ResolveGameTitle(string? rawGameName)
    {
        if (string.IsNullOrWhiteSpace(rawGameName)) return "Outros Jogos";
        // The cleaned text is used only for the title-case fallback; the allowlist and alias
        // lookups receive the raw name.
        string clean = rawGameName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Replace("_", " ").Trim();

        if (BrinoRio.Core.Services.ConfigListManager.Instance.IsAllowlisted(rawGameName, out string title))
        {
            if (!string.IsNullOrWhiteSpace(title)) return title;
        }

        string alias = BrinoRio.Core.Services.GameAliasManager.Instance.GetAlias(rawGameName);
        if (!string.Equals(alias, rawGameName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(alias))
            return alias;

        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(clean);
    }

    /// <summary>
    /// Returns the parsed file when it exists and has a Games list; otherwise it tries CSV
    /// migration, and if that finds nothing it returns an empty history without writing a file.
    /// </summary>
    private StoredGameHistory LoadHistoryInternal()
    {
        lock (_fileLock)
        {
            try
            {
                if (File.Exists(_historyJsonPath))
                {
                    string json = File.ReadAllText(_historyJsonPath);
                    var hist = JsonSerializer.Deserialize<StoredGameHistory>(json);
                    if (hist != null && hist.Games != null)
                    {
                        return hist;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GameHistoryService] Error loading JSON history: " + ex.Message);
            }

            // Reached when the file is missing, unreadable, or parses to null or to a null Games
            // list; a file that parses to a history is never replaced by migration.
            var migrated = TryMigrateLegacyCsvs();
            if (migrated != null)
            {
                // Saved at once because migration deletes the CSVs it read, leaving the JSON as
                // the only copy.
                SaveHistoryInternal(migrated);
                return migrated;
            }

            return new StoredGameHistory();
        }
    }

    /// <summary>
    /// Replaces the whole file with indented JSON; write failures are only logged, so callers
    /// cannot tell that a save failed.
    /// </summary>
    private void SaveHistoryInternal(StoredGameHistory history)
    {
        lock (_fileLock)
        {
            try
            {
                if (!Directory.Exists(_logDir)) Directory.CreateDirectory(_logDir);
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(history, options);
                File.WriteAllText(_historyJsonPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GameHistoryService] Error saving JSON history: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns null when the folder or any matching CSV is missing, when no file yields a game, or
    /// on an unexpected error; a file that fails on its own is skipped.
    /// </summary>
    private StoredGameHistory? TryMigrateLegacyCsvs()
    {
        try
        {
            if (!Directory.Exists(_logDir)) return null;
            var csvFiles = Directory.GetFiles(_logDir, "fps_diag_*.csv");
            if (csvFiles.Length == 0) return null;

            var history = new StoredGameHistory();

            foreach (var filePath in csvFiles)
            {
                try
                {
                    var fi = new FileInfo(filePath);
                    string fileName = fi.Name; // e.g. fps_diag_Valorant_20251120_110334.csv
                    // 9 is the length of the "fps_diag_" prefix, so a name no longer than that has
                    // no game part.
                    if (fileName.Length <= 9) continue;
                    
                    // Parse GameName
                    string stripped = fileName.Substring(9); // remove fps_diag_
                    // The last two underscore-separated parts are dropped as the timestamp.
                    // "fps_diag_My_Game_A_B.csv" leaves "My_Game_A_B.csv", then "My_Game_A", then
                    // "My_Game", which is stored as "My Game". With only one part after the name,
                    // as in "fps_diag_Game_A.csv", the result is "Game".
                    int lastUnderscore = stripped.LastIndexOf('_');
                    if (lastUnderscore <= 0) continue;
                    
                    string withoutTs = stripped.Substring(0, lastUnderscore);
                    int secondUnderscore = withoutTs.LastIndexOf('_');
                    string gameName = secondUnderscore > 0 ? withoutTs.Substring(0, secondUnderscore) : withoutTs;
                    gameName = gameName.Replace(".exe", "").Replace("_", " ").Trim();
                    if (string.IsNullOrWhiteSpace(gameName)) gameName = "Outros Jogos";

                    // Parse session duration & basics from CSV
                    string[] lines = File.ReadAllLines(filePath);
                    // A file with only a header row, or nothing at all, is skipped and left on
                    // disk.
                    if (lines.Length <= 1) continue;

                    // The rows after the header are divided by 3600 and rounded, with a floor of
                    // 1: 7201 lines give 2, and 1000 lines give 1.
                    int durationMinutes = Math.Max(1, (int)Math.Round((lines.Length - 1) / 3600.0));
                    // Kept as the FPS value when no row has a usable fourth column.
                    double fps = 60.0;
                    var latencies = new List<double>();
                    // Only rows 1 through 999 are read; the fourth column must parse with the
                    // invariant culture and lie strictly between 0 and 500 to count.
                    for (int i = 1; i < Math.Min(lines.Length, 1000); i++)
                    {
                        var parts = lines[i].Split(',');
                        if (parts.Length >= 4 && double.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double lat))
                        {
                            if (lat > 0 && lat < 500) latencies.Add(lat);
                        }
                    }
                    if (latencies.Count > 0)
                    {
                        double avgLat = latencies.Average();
                        // FPS is 1000 divided by the mean of those values, rounded to one decimal,
                        // so a mean of 16 gives 62.5.
                        fps = Math.Round(1000.0 / avgLat, 1);
                    }

                    // Files for the same game, compared case-insensitively, merge into one item.
                    var item = history.Games.FirstOrDefault(g => string.Equals(g.GameName, gameName, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        item = new StoredGameItem { GameName = gameName };
                        history.Games.Add(item);
                    }

                    // The file name becomes the SessionId that DeleteSession matches. The date
                    // is stored as text and parsed back by PurgeExpiredHistory.
                    var sess = new GameSessionDetail
                    {
                        SessionId = fi.Name,
                        Date = fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                        DurationMinutes = durationMinutes,
                        Fps = fps,
                        Low1 = 0.0,
                        CpuTemp = 55.0,
                        GpuTemp = 62.0,
                        HotspotTemp = 72.0,
                        Vram = 3.5,
                        Ram = 8.0,
                        SizeMb = 0.01
                    };
                    // Newest first, as RecordSession keeps them.
                    item.Sessions.Insert(0, sess);
                    
                    // Delete legacy CSV to complete migration
                    try { File.Delete(filePath); } catch { }
                }
                catch { }
            }

            // Null here makes LoadHistoryInternal return an empty history instead of saving one.
            return history.Games.Count > 0 ? history : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A blank name or a null session is ignored. The new session goes to the front and the list is
    /// cut to the 50 newest. A name not yet stored, compared case-insensitively, starts a new item
    /// at the end of the games list. Errors are logged, not thrown.
    /// </summary>
    public void RecordSession(string gameName, GameSessionDetail session)
    {
        if (string.IsNullOrWhiteSpace(gameName) || session == null) return;
        try
        {
            var history = LoadHistoryInternal();
            var item = history.Games.FirstOrDefault(g => string.Equals(g.GameName, gameName, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new StoredGameItem { GameName = gameName };
                history.Games.Add(item);
            }
            item.Sessions.Insert(0, session);
            if (item.Sessions.Count > 50)
                item.Sessions = item.Sessions.Take(50).ToList();

            SaveHistoryInternal(history);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameHistoryService] Error recording session: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the summary synchronously and wraps it in a completed Task; the two arguments are
    /// copied through, and any error leaves the summary with only what was filled before it.
    /// </summary>
    public Task<GameHistorySummary> GetSummaryAsync(bool enableGameHistory, int retentionDays = 30)
    {
        var summary = new GameHistorySummary
        {
            EnableGameHistory = enableGameHistory,
            RetentionDays = retentionDays
        };

        try
        {
            var history = LoadHistoryInternal();
            double totalBytes = 0;
            try
            {
                if (File.Exists(_historyJsonPath))
                    totalBytes = new FileInfo(_historyJsonPath).Length;
            }
            catch { }
            // Storage is the JSON file size in MB to three decimals, so 524288 bytes give 0.5.
            summary.TotalStorageMb = Math.Round(totalBytes / (1024.0 * 1024.0), 3);
            summary.TotalGamesCount = history.Games.Count;
            summary.TotalSessionsCount = history.Games.Sum(g => g.Sessions.Count);

            foreach (var g in history.Games)
            {
                // A null Sessions list from the file is treated as empty.
                var sessions = g.Sessions ?? new List<GameSessionDetail>();
                
                // Aggregate lifetime playtime across ALL historical sessions
                int totalPlayMinutes = sessions.Sum(s => s.DurationMinutes);
                // The first session is the newest because sessions are inserted at the front; with
                // none, "--" is shown.
                string latestSessionDate = sessions.FirstOrDefault()?.Date ?? "--";

                // Each temperature and memory average ignores values of zero or below; if none
                // remain, the fixed value given to DefaultIfEmpty is averaged instead. So CpuTemp
                // values 0 and 60 give 60, and values 0 and 0 give 55. A game with no sessions
                // gets 0 for every average.
                summary.Games.Add(new GameItemSummary
                {
                    GameName = g.GameName,
                    StylizedName = ResolveGameTitle(g.GameName),
                    SessionCount = sessions.Count,
                    TotalSizeMb = Math.Round(sessions.Count * 0.001, 3),
                    AvgFps = sessions.Count > 0 ? Math.Round(sessions.Average(s => s.Fps), 1) : 0,
                    AvgLow1 = 0,
                    AvgCpuTemp = sessions.Count > 0 ? Math.Round(sessions.Where(s => s.CpuTemp > 0).DefaultIfEmpty(new GameSessionDetail { CpuTemp = 55.0 }).Average(s => s.CpuTemp), 1) : 0,
                    AvgGpuTemp = sessions.Count > 0 ? Math.Round(sessions.Where(s => s.GpuTemp > 0).DefaultIfEmpty(new GameSessionDetail { GpuTemp = 62.0 }).Average(s => s.GpuTemp), 1) : 0,
                    AvgHotspotTemp = sessions.Count > 0 ? Math.Round(sessions.Where(s => s.HotspotTemp > 0).DefaultIfEmpty(new GameSessionDetail { HotspotTemp = 72.0 }).Average(s => s.HotspotTemp), 1) : 0,
                    AvgVram = sessions.Count > 0 ? Math.Round(sessions.Where(s => s.Vram > 0).DefaultIfEmpty(new GameSessionDetail { Vram = 3.5 }).Average(s => s.Vram), 1) : 0,
                    AvgRam = sessions.Count > 0 ? Math.Round(sessions.Where(s => s.Ram > 0).DefaultIfEmpty(new GameSessionDetail { Ram = 8.0 }).Average(s => s.Ram), 1) : 0,
                    TotalPlayTimeMinutes = totalPlayMinutes,
                    LastPlayedDate = latestSessionDate,
                    Sessions = sessions
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameHistoryService] Error building summary: " + ex.Message);
        }

        return Task.FromResult(summary);
    }

    /// <summary>
    /// Removes games whose stored name or resolved display title equals the trimmed input
    /// case-insensitively, so either the stored name or the title shown in summaries works; the
    /// file is rewritten only if something was removed.
    /// </summary>
    public void DeleteGameHistory(string gameName)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return;
        try
        {
            var history = LoadHistoryInternal();
            string target = gameName.Trim();
            int removed = history.Games.RemoveAll(g =>
                string.Equals(g.GameName?.Trim(), target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ResolveGameTitle(g.GameName)?.Trim(), target, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
                SaveHistoryInternal(history);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameHistoryService] Error deleting game: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes matching sessions from every game, then drops games left with no sessions; nothing
    /// is saved when no session matched.
    /// </summary>
    public void DeleteSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        try
        {
            var history = LoadHistoryInternal();
            string target = sessionId.Trim();
            bool changed = false;
            foreach (var g in history.Games)
            {
                if (g.Sessions != null)
                {
                    int removed = g.Sessions.RemoveAll(s => string.Equals(s.SessionId?.Trim(), target, StringComparison.OrdinalIgnoreCase));
                    if (removed > 0) changed = true;
                }
            }

            if (changed)
            {
                history.Games.RemoveAll(g => g.Sessions == null || g.Sessions.Count == 0);
                SaveHistoryInternal(history);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameHistoryService] Error deleting session: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes any leftover CSV logs first, so the load below cannot migrate them. Sessions dated
    /// before now minus retentionDays are removed, so 30 keeps the last 30 days, and dates not in
    /// the stored text format are kept. Games emptied here are dropped, and the file is saved only
    /// when something changed.
    /// </summary>
    public void PurgeExpiredHistory(int retentionDays = 30)
    {
        try
        {
            if (Directory.Exists(_logDir))
            {
                var csvs = Directory.GetFiles(_logDir, "fps_diag_*.csv");
                foreach (var f in csvs) { try { File.Delete(f); } catch { } }
            }

            var history = LoadHistoryInternal();
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            bool changed = false;

            foreach (var g in history.Games)
            {
                if (g.Sessions != null)
                {
                    int initial = g.Sessions.Count;
                    g.Sessions.RemoveAll(s => 
                    {
                        if (DateTime.TryParseExact(s.Date, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        {
                            return dt < cutoff;
                        }
                        return false;
                    });
                    if (g.Sessions.Count != initial) changed = true;
                }
            }

            if (changed)
            {
                history.Games.RemoveAll(g => g.Sessions == null || g.Sessions.Count == 0);
                SaveHistoryInternal(history);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameHistoryService] Error purging expired: " + ex.Message);
        }
    }

    public double ClearHistory()
    {
        try
        {
            // Holds the lock so no load or save runs between deleting the JSON file and deleting
            // the CSVs; a failure to delete one CSV is ignored on its own.
            lock (_fileLock)
            {
                if (File.Exists(_historyJsonPath))
                    File.Delete(_historyJsonPath);

                if (Directory.Exists(_logDir))
                {
                    var csvs = Directory.GetFiles(_logDir, "fps_diag_*.csv");
                    foreach (var f in csvs)
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
        }
        catch { }
        // Returns 0.0 in every case, including when a deletion fails.
        return 0.0;
    }
}
