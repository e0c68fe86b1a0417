/*
 * Persists the wallpaper and sensor-overlay settings as indented JSON in the user's local
 * application data. WallpaperState holds each option with its default, plus a list of
 * MonitorWallpaperBackup records. Load reads the file back into the object, and Save writes the
 * whole object, so every public property round-trips by name through System.Text.Json.
 */
using System.Windows;
using Windows.UI.Shell;
using System.Text.Json;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;
using System.Security.Cryptography;
using System.Drawing.Imaging;

namespace BrinoRio.Services
{
    /// <summary>
    /// Stored inside WallpaperState.MonitorBackups. Its hash properties are nullable, so a JSON
    /// null or an absent key leaves them null.
    /// </summary>
    public class MonitorWallpaperBackup
    {
        public string MonitorDeviceId { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string? OriginalSha256 { get; set; }
        public string BackupPath { get; set; } = "";
        public string? AppliedDraneDexSha256 { get; set; }
    }

    public class WallpaperState
    {
        public bool Enabled { get; set; } = false;
        public string ActiveTheme { get; set; } = "win_custom_wallpaper";
        public string Resolution { get; set; } = "auto";
        public string MultiMonitorMode { get; set; } = "primary";
        public string? OriginalWallpaperPath { get; set; }
        public string? LastAppliedDraneDexSha256 { get; set; }
        /// <summary>
        /// An absent key keeps this empty list, but an explicit JSON null replaces it with null.
        /// </summary>
        public List<MonitorWallpaperBackup> MonitorBackups { get; set; } = new List<MonitorWallpaperBackup>();
        public string CustomOverlayStyle { get; set; } = "bar";
        public string CustomOverlayPosition { get; set; } = "bottom";
        public string TargetMonitor { get; set; } = "primary";
        public string SensorScale { get; set; } = "100";
        public string SensorPosition { get; set; } = "center";
        public string CustomColor { get; set; } = "#00e5ff";
        public string CustomBgStyle { get; set; } = "dark";
        public bool CustomShowFps { get; set; } = true;
        public double CustomX { get; set; } = -1;
        public double CustomY { get; set; } = -1;
        public bool TranslucentTaskbar { get; set; } = false;
        public string CustomShadowStyle { get; set; } = "Outline";
        public string CustomMetricsJson { get; set; } = "";

        /// <summary>
        /// %LOCALAPPDATA%\BrinoRio\wallpaper_state.json, beside the other settings files.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrinoRio", "wallpaper_state.json");

        /// <summary>
        /// A missing, unreadable or corrupt file, or the JSON literal null, yields the defaults.
        /// </summary>
        public static WallpaperState Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // Keys absent from the file keep their initializer defaults. Names match
                    // case-sensitively, which the keys written by Save satisfy.
                    return JsonSerializer.Deserialize<WallpaperState>(File.ReadAllText(FilePath)) ?? new WallpaperState();
                }
            }
            catch { }
            return new WallpaperState();
        }

        public void Save()
        {
            try
            {
                // WriteAllText does not create missing folders; CreateDirectory does nothing if
                // the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The file is replaced in full. A failure is only written to the console and is
                // never thrown, so callers cannot tell that a save failed.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WallpaperState] Erro ao salvar estado: {ex.Message}");
            }
        }
    }
}
