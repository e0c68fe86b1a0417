/*
 * Plain data classes for game history. StoredGameHistory and StoredGameItem are the shape written
 * to and read from the JSON file. GameHistorySummary and GameItemSummary are rebuilt from that
 * store with totals and averages for display. GameSessionDetail is used in both, so stored
 * sessions pass into the summary as they are.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using BrinoRio.Core.Services;

namespace BrinoRio.Services
{
    public class GameSessionDetail
    {
        /// <summary>
        /// DeleteSession matches this trimmed and case-insensitively; migrated sessions use their
        /// CSV file name here.
        /// </summary>
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Kept as text; only values in "dd/MM/yyyy HH:mm" form can be expired by
        /// PurgeExpiredHistory, and any other text is kept forever.
        /// </summary>
        public string Date { get; set; } = "";
        public int DurationMinutes { get; set; }
        public double Fps { get; set; }
        public double Low1 { get; set; }
        public double CpuTemp { get; set; }
        public double GpuTemp { get; set; }
        public double HotspotTemp { get; set; }
        public double Vram { get; set; }
        public double Ram { get; set; }
        public double SizeMb { get; set; }
    }

    public class GameItemSummary
    {
        public string GameName { get; set; } = "";
        public string StylizedName { get; set; } = "";
        public int SessionCount { get; set; }
        /// <summary>
        /// Filled as an estimate of 0.001 MB per session rather than a measured size.
        /// </summary>
        public double TotalSizeMb { get; set; }
        public double AvgFps { get; set; }
        public double AvgLow1 { get; set; }
        public double AvgCpuTemp { get; set; }
        public double AvgGpuTemp { get; set; }
        public double AvgHotspotTemp { get; set; }
        public double AvgVram { get; set; }
        public double AvgRam { get; set; }
        public int TotalPlayTimeMinutes { get; set; }
        public string LastPlayedDate { get; set; } = "";
        public List<GameSessionDetail> Sessions { get; set; } = new List<GameSessionDetail>();
    }

    public class GameHistorySummary
    {
        public List<GameItemSummary> Games { get; set; } = new List<GameItemSummary>();
        public double TotalStorageMb { get; set; }
        public int TotalGamesCount { get; set; }
        public int TotalSessionsCount { get; set; }
        public bool EnableGameHistory { get; set; }
        /// <summary>
        /// Defaults to 30 days, the same default the service's retention parameters use.
        /// </summary>
        public int RetentionDays { get; set; } = 30;
    }

    public class StoredGameItem
    {
        public string GameName { get; set; } = "";
        /// <summary>
        /// Ordered newest first, so the first entry is always the latest recorded session.
        /// </summary>
        public List<GameSessionDetail> Sessions { get; set; } = new List<GameSessionDetail>();
    }

    public class StoredGameHistory
    {
        public List<StoredGameItem> Games { get; set; } = new List<StoredGameItem>();
    }
}
