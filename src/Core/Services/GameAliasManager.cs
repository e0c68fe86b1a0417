using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrinoRio.Core.Services
{
    /// <summary>
    /// Names the user gives to detected games, keyed by the detected name without regard to case,
    /// and kept in game_aliases.json under local app data. Every change rewrites the file.
    /// </summary>
    public class GameAliasManager
    {
        private static readonly GameAliasManager _instance = new GameAliasManager();
        public static GameAliasManager Instance => _instance;

        private readonly string _filePath;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public GameAliasManager()
        {
            _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "game_aliases.json");
            try
            {
                if (File.Exists(_filePath))
                {
                    var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath));
                    if (stored != null)
                    {
                        foreach (var pair in stored) _aliases[pair.Key] = pair.Value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the name itself when it has no alias.
        /// </summary>
        public string GetAlias(string rawName)
        {
            lock (_lock)
            {
                return _aliases.TryGetValue(rawName, out var alias) ? alias : rawName;
            }
        }

        /// <summary>
        /// A blank name is ignored; a blank alias removes the name's alias.
        /// </summary>
        public void SetAlias(string? rawName, string? alias)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return;
            if (string.IsNullOrWhiteSpace(alias))
            {
                RemoveAlias(rawName);
                return;
            }
            lock (_lock)
            {
                _aliases[rawName] = alias;
                Save();
            }
        }

        public void RemoveAlias(string? rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return;
            lock (_lock)
            {
                if (_aliases.Remove(rawName)) Save();
            }
        }

        /// <summary>
        /// A copy, keyed by detected name.
        /// </summary>
        public Dictionary<string, string> GetAllAliases()
        {
            lock (_lock)
            {
                return new Dictionary<string, string>(_aliases, StringComparer.OrdinalIgnoreCase);
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_aliases, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GameAliasManager] Error saving aliases: " + ex.Message);
            }
        }
    }
}
