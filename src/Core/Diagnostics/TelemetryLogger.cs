/*
 * Appends diagnostic events as one JSON object per line to a daily file under the user's
 * application data folder, and reads the newest lines back. The static constructor fixes the file
 * name once, so a process running past midnight keeps writing to the file dated when the class was
 * first used. LogEvent serializes and appends on a thread-pool task, sharing a lock with
 * GetRecentLogs. LogDeduplicatedWarning throttles repeated warnings per component before passing
 * them to LogEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrinoRio.Core.Diagnostics
{
    public static class TelemetryLogger
    {
        private static readonly string LogDirectory;
        private static readonly string LogFilePath;
        private static readonly object _lock = new object();
        
        // Rate Limiting memory storage: component -> (last_warning_time_ms, suppressed_count)
        private static readonly ConcurrentDictionary<string, (long LastWarnTime, int SuppressedCount)> _rateLimitMap = new();

        static TelemetryLogger()
        {
            LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraneDex", "logs");
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }
            
            // Single daily file
            LogFilePath = Path.Combine(LogDirectory, $"dranedex_{DateTime.Now:yyyyMMdd}.log");
        }

        public static void LogEvent(string eventName, object? payload = null)
        {
            // Fire-and-forget: the caller returns at once, entries from separate calls can land
            // out of call order, and any serialization or IO failure is discarded.
            _ = Task.Run(() =>
            {
                try
                {
                    var logEntry = new
                    {
                        Timestamp = DateTime.UtcNow.ToString("O"),
                        Event = eventName,
                        Payload = payload
                    };

                    string jsonLine = JsonSerializer.Serialize(logEntry);
                    lock (_lock)
                    {
                        File.AppendAllText(LogFilePath, jsonLine + Environment.NewLine);
                    }
                }
                catch
                {
                    // Ignore logging exceptions to prevent application crash
                }
            });
        }

        /// <summary>
        /// Logs a warning collapsed by Rate Limit & Aggregation (intervals < 30s).
        /// </summary>
        public static void LogDeduplicatedWarning(string component, string errorMessage, int cooldownSeconds = 30)
        {
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The 1000L literal makes the multiplication happen in long, so large cooldowns cannot
            // overflow int.
            long cooldownMs = cooldownSeconds * 1000L;

            // The first call for a component only records it with count 1. Later calls log once
            // the cooldown has passed; with 30s, calls at 0s, 10s, 20s and 31s count 1, 2, 3, then
            // log SuppressedCount 4.
            _rateLimitMap.AddOrUpdate(component, 
                (LastWarnTime: nowMs, SuppressedCount: 1),
                (key, existing) => 
                {
                    if (nowMs - existing.LastWarnTime >= cooldownMs)
                    {
                        LogEvent("hardware_read_warning", new 
                        { 
                            Component = component, 
                            Error = errorMessage, 
                            SuppressedCount = existing.SuppressedCount + 1,
                            Timestamp = DateTime.UtcNow.ToString("O")
                        });
                        // The count restarts at 0 and the cooldown window starts again from now.
                        return (LastWarnTime: nowMs, SuppressedCount: 0);
                    }
                    return (LastWarnTime: existing.LastWarnTime, SuppressedCount: existing.SuppressedCount + 1);
                });
        }

        /// <summary>
        /// Retrieves the last collected diagnostic lines.
        /// </summary>
        public static List<string> GetRecentLogs(int maxCount = 10)
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    lock (_lock)
                    {
                        var lines = File.ReadAllLines(LogFilePath);
                        // Holding the same lock as LogEvent keeps an in-process append from being
                        // read halfway. With 25 lines and maxCount 10, the first 15 are skipped.
                        return lines.Length <= maxCount ? new List<string>(lines) : new List<string>(lines.Skip(lines.Length - maxCount));
                    }
                }
            }
            catch { }
            // Reached when the file is absent or reading it throws.
            return new List<string>();
        }
    }
}
