/*
 * Loads and saves the rate-us state as indented JSON at one fixed path under LocalApplicationData,
 * creating its folder when needed. Load returns a new default state for a missing, null or
 * unreadable file, and Save drops any write error, so neither method lets an exception reach its
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;
using BrinoRio.Core.Models;

namespace BrinoRio.Services
{
    public class RateUsStorage
    {
        private readonly string _filePath;

        public RateUsStorage()
        {
            // Salva no AppData/Local/BrinoRio/rate_us.json para ser independente de updates do app
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _filePath = Path.Combine(appData, "BrinoRio", "rate_us.json");
        }

        public RateUsState Load()
        {
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    var state = JsonSerializer.Deserialize<RateUsState>(json);
                    // A file holding the JSON literal null deserializes to null, which falls back
                    // to a new default state.
                    return state ?? new RateUsState();
                }
            }
            catch (Exception)
            {
            }

            return new RateUsState();
        }

        public void Save(RateUsState state)
        {
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                string json = JsonSerializer.Serialize(state, options);
                // WriteAllText replaces the whole file; on a lock or permission error the state
                // stays saved only in memory.
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
                // Fails silently, if file lock or permissions fail
            }
        }
    }
}
