/*
 * Tracks whether a newer desktop release exists and can show an update as a Windows notification.
 * The single instance reads its own assembly version and an optional installation.json beside the
 * executable when it is built. CheckForUpdatesAsync then fetches a JSON manifest over HTTP, copies
 * the "desktop" version, download link and notes into the public properties, and compares
 * versions. Callers that ask while a check is running share one task, guarded by a lock.
 * Separately, the many-argument Initialize overload stores an update supplied by the caller, and
 * ShowUpdateOnDesktop renders that update as a toast.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;

namespace BrinoRio.Services
{
    public class UpdateCheckService
    {
        /// <summary>
        /// Built once during type initialization, so the constructor, and with it Initialize, runs
        /// a single time per process.
        /// </summary>
        private static readonly UpdateCheckService _instance = new UpdateCheckService();
        public static UpdateCheckService Instance => _instance;

        /// <summary>
        /// Set to true after every attempt, whether it succeeded or failed, so it shows that a
        /// check ran but not how it ended.
        /// </summary>
        public bool IsCheckCompleted { get; private set; } = false;
        public bool IsUpdateAvailable { get; private set; } = false;
        public string LatestVersion { get; private set; } = string.Empty;
        public string CurrentVersion { get; private set; } = string.Empty;
        public string DownloadUrl { get; private set; } = "https://downloads.example/#download";
        public string ReleaseNotes { get; private set; } = string.Empty;
        public string InstallerType { get; private set; } = "MSIX";

        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first check; afterwards it always holds the most recent check, finished
        /// or running.
        /// </summary>
        private Task<bool>? _currentCheckTask;

        private UpdateCheckService()
        {
            Initialize();
        }

        public void Initialize()
        {
            try
            {
                // Version is null when the assembly carries none, so the fixed string is used
                // then, the same as in the catch below; it must parse with Version.TryParse for
                // the later comparison to happen.
                CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.1.58.0";
                // DetectInstallerType catches its own errors, so it never reaches the catch below,
                // and InstallerType already starts as "MSIX".
                DetectInstallerType();
            }
            catch
            {
                CurrentVersion = "2.1.58.0";
            }
        }

        private void DetectInstallerType()
        {
            try
            {
                // Check for installation.json beside exe
                string installConfigPath = Path.Combine(AppContext.BaseDirectory, "installation.json");
                // For {"type":" Store "} the result is "Store" after Trim. A missing file,
                // malformed JSON, a non-string "type" (GetString throws, caught) or an empty value
                // all fall through to "MSIX".
                if (File.Exists(installConfigPath))
                {
                    string json = File.ReadAllText(installConfigPath);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("type", out var typeProp))
                    {
                        string? installerType = typeProp.GetString();
                        if (!string.IsNullOrEmpty(installerType))
                        {
                            InstallerType = installerType.Trim();
                            return;
                        }
                    }
                }
            }
            catch { }

            // Default fallback
            InstallerType = "MSIX";
        }

        private string _desktopUpdateTitle = string.Empty;
        private string _desktopUpdateUrl = string.Empty;

        /// <summary>
        /// Takes an update the panel describes (its update-dialog preview) as the latest one. Only
        /// what showing it needs is kept: version, title, notes and, by sourceType, the Store or
        /// the release page.
        /// </summary>
        public void Initialize(string version, string title, string body, string hash, bool isMandatory, string destinationPath, string executableName, string sourceType, string storeUrl, string releaseUrl, string minSupportedVersion)
        {
            LatestVersion = version;
            ReleaseNotes = body ?? "";
            _desktopUpdateTitle = title;
            // Any sourceType other than exactly "ms_store" selects the release URL.
            _desktopUpdateUrl = sourceType == "ms_store" ? storeUrl : releaseUrl;
        }

        /// <summary>
        /// Shows the update taken by Initialize as a Windows notification; a click on it opens its
        /// page when that is an absolute URL.
        /// </summary>
        public void ShowUpdateOnDesktop()
        {
            var toast = new ToastContentBuilder()
                .AddText(_desktopUpdateTitle)
                .AddText("v" + LatestVersion)
                .AddText(ReleaseNotes);
            // A relative or empty URL fails TryCreate; the toast still shows, but clicking it
            // opens nothing.
            if (Uri.TryCreate(_desktopUpdateUrl, UriKind.Absolute, out Uri? target))
            {
                toast.SetProtocolActivation(target);
            }
            toast.Show();
        }

        public Task<bool> CheckForUpdatesAsync()
        {
            lock (_lock)
            {
                // Returning the running task lets concurrent callers share one request; once that
                // task has completed, the next call starts a fresh check.
                if (_currentCheckTask != null && !_currentCheckTask.IsCompleted)
                {
                    return _currentCheckTask;
                }
                _currentCheckTask = PerformCheckInternalAsync();
                return _currentCheckTask;
            }
        }

        private async Task<bool> PerformCheckInternalAsync()
        {
            try
            {
                using HttpClient client = new HttpClient();
                // A request that runs past six seconds throws, and the catch below turns that into
                // a false result.
                client.Timeout = TimeSpan.FromSeconds(6);
                client.DefaultRequestHeaders.UserAgent.ParseAdd($"BrinoRio/{CurrentVersion} ({InstallerType})");

                string url = "https://updates.example/version.json";
                string jsonString = await client.GetStringAsync(url);

                using var doc = JsonDocument.Parse(jsonString);
                // Without a "desktop" object no property changes, and the method returns whatever
                // IsUpdateAvailable already held.
                if (doc.RootElement.TryGetProperty("desktop", out var desktopProp))
                {
                    if (desktopProp.TryGetProperty("version", out var versionProp))
                    {
                        LatestVersion = versionProp.GetString() ?? "";
                    }
                    if (desktopProp.TryGetProperty("downloadUrl", out var dlProp))
                    {
                        string? downloadUrl = dlProp.GetString();
                        // A null or empty link keeps the previous DownloadUrl, which at first is
                        // its initial value.
                        if (!string.IsNullOrEmpty(downloadUrl))
                        {
                            DownloadUrl = downloadUrl;
                        }
                    }
                    if (desktopProp.TryGetProperty("releaseNotes", out var notesProp))
                    {
                        ReleaseNotes = notesProp.GetString() ?? "";
                    }

                    // Compare versions
                    if (Version.TryParse(LatestVersion, out var latestV) && Version.TryParse(CurrentVersion, out var currentV))
                    {
                        IsUpdateAvailable = latestV > currentV;
                    }
                }

                IsCheckCompleted = true;
                return IsUpdateAvailable;
            }
            catch (Exception)
            {
                // A network error, a timeout, a non-success status (GetStringAsync throws) or
                // malformed JSON all end here. Properties assigned before the failure keep their
                // new values.
                IsCheckCompleted = true;
                return false;
            }
        }
    }
}
