using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrinoRio.Core.Services
{
    /// <summary>
    /// The user's game allowlist and blocklist, read once from game_allowlist.json and
    /// game_blocklist.json (JSON arrays of strings) under local app data. Missing or unreadable
    /// files leave a list empty.
    /// </summary>
    public class ConfigListManager
    {
        private static readonly ConfigListManager _instance = new ConfigListManager();
        public static ConfigListManager Instance => _instance;

        private readonly List<string> _allowlist;
        private readonly List<string> _blocklist;

        public ConfigListManager()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
            _allowlist = LoadList(Path.Combine(dataDir, "game_allowlist.json"));
            _blocklist = LoadList(Path.Combine(dataDir, "game_blocklist.json"));
        }

        private static List<string> LoadList(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var entries = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
                    if (entries != null) return entries.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).ToList();
                }
            }
            catch { }
            return new List<string>();
        }

        public bool IsAllowlisted(string exe, out string? matchedKey) => Matches(_allowlist, exe, out matchedKey);

        public bool IsBlocklisted(string exe, out string? matchedKey) => Matches(_blocklist, exe, out matchedKey);

        /// <summary>
        /// An entry ending in ".exe" matches that file name exactly and leaves matchedKey null. Any
        /// other entry is a keyword found anywhere in the file name, and comes back as matchedKey.
        /// Case is ignored and a path before the file name is dropped.
        /// </summary>
        private static bool Matches(List<string> list, string exe, out string? matchedKey)
        {
            matchedKey = null;
            if (string.IsNullOrWhiteSpace(exe)) return false;
            string name = Path.GetFileName(exe.Trim());

            if (list.Any(e => e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && string.Equals(e, name, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            matchedKey = list.FirstOrDefault(e => !e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.Contains(e, StringComparison.OrdinalIgnoreCase));
            return matchedKey != null;
        }
    }
}
