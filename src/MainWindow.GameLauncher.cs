/*
 * Hosts the launcher's WebView2 page and connects it to native services. The page posts JSON
 * messages with a "type" string, and CoreWebView2_WebMessageReceived dispatches each one. A
 * message either changes the window, updates settings in LauncherManager or the UiConfig file, or
 * hands work to LicenseManager, TelemetryManager, Store helpers or HTTP calls on the thread pool,
 * then posts a typed JSON reply back through the dispatcher. The constructor loads UiConfig before
 * starting localization, and wires window closing to the configured close action and tray. It also
 * subscribes to telemetry relay events, while keyboard shortcuts and tray menu handlers open the
 * stats window or exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using BrinoRio.Core;
using BrinoRio.Core.Streaming;
using BrinoRio.Core.Providers;
using BrinoRio.Core.Analytics;
using BrinoRio.Services;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Windows.Threading;
using Windows.Services.Store;

namespace BrinoRio
{
    /// <summary>
    /// Persisted shape of the UI settings file at ConfigPath. It is serialized and deserialized
    /// with default System.Text.Json options, so JSON keys must match the property names exactly,
    /// and a key such as "theme" in lower case would be ignored when reading.
    /// </summary>
    public class UiConfig
                    {
                        public string? ActiveDisplayId { get; set; }
                        /// <summary>
                        /// After loading, null or whitespace becomes "steam". The update_theme
                        /// message stores whatever string the page sends, including an empty one,
                        /// which is only replaced on the next LoadConfig.
                        /// </summary>
                        public string? Theme { get; set; }
                        /// <summary>
                        /// Holds a two-letter code such as "pt" or "en". Blank values are filled
                        /// from the OS culture, both in LoadConfig and again in the constructor, so
                        /// the missing-file path also ends with a code.
                        /// </summary>
                        public string? Language { get; set; }
                    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Brings the window back from the tray or taskbar. Show makes a hidden window visible,
        /// Normal undoes a minimize, and Activate gives it focus. This covers both the hidden case
        /// from HideMainWindow and the minimized case from the close actions.
        /// </summary>
        private void ShowAllWindows_Click(object sender, RoutedEventArgs e)
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Opens the same stats window as the Ctrl+F8 and debug-sequence shortcuts in
        /// OnPreviewKeyDown.
        /// </summary>
        private void ShowStats_Click(object sender, RoutedEventArgs e)
        {
            OpenStatsWindow();
        }

        /// <summary>
        /// The flag must be set before Shutdown, because Shutdown raises Closing. With the flag
        /// true, that handler stops pipe telemetry and deletes the instance state file instead of
        /// cancelling the close and hiding to the tray.
        /// </summary>
        private void ExitApplication_Click(object sender, RoutedEventArgs e)
        {
            isExplicitExit = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Leaves config in one of three states. If the file exists and parses, config is that
        /// object with a blank Theme or Language filled in. If the file is missing, config is a new
        /// UiConfig with all properties null. If reading or parsing throws, config is also a fresh
        /// empty UiConfig. Example: a file holding {"Language":"en"} yields Theme "steam" and
        /// Language "en".
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                    if (File.Exists(ConfigPath))
                    {
                        string json = File.ReadAllText(ConfigPath);
                        config = System.Text.Json.JsonSerializer.Deserialize<UiConfig>(json);
                        if (config != null)
                        {
                            // Only the successful-parse path defaults Theme. Both other paths
                            // leave Theme null until the page sends update_theme.
                            if (string.IsNullOrWhiteSpace(config.Theme))
                            {
                                config.Theme = "steam";
                            }
                            if (string.IsNullOrWhiteSpace(config.Language))
                            {
                                // Fills the language from the OS culture only when the file had
                                // none, so a stored choice always wins over the system setting.
                                config.Language = DetectSystemLanguage();
                            }
                        }
                    }
                    else
                    {
                        // With no file yet, nothing is written here. The file first appears on the
                        // next SaveConfig, triggered by a language or theme change from the page.
                        config = new UiConfig();
                    }
            }
            catch
            {
                // A corrupt or unreadable file is replaced in memory by an empty config. The next
                // SaveConfig then overwrites the file with that empty state plus any new change.
                config = new UiConfig();
            }
        }

        /// <summary>
        /// Rewrites the whole file as indented JSON from the current config. Any exception, such as
        /// a locked or read-only file, is swallowed, so the in-memory values can differ from disk
        /// until a later save succeeds.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                string json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Entry point for every message from the page. It runs on the UI thread, and the whole
        /// body sits in one try/catch, so any parse error or exception in a branch drops that
        /// message silently. Quick branches reply directly. Network-bound branches start Task.Run,
        /// await the service, then use Dispatcher.Invoke to post the reply, because CoreWebView2
        /// may only be touched on the UI thread. A message without a "type" property is ignored.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // If the page posted a plain string or number, the root is not a JSON object.
                // TryGetProperty then throws InvalidOperationException, which the outer catch
                // swallows.
                string json = e.WebMessageAsJson;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("type", out var typeElem))
                {
                    // A null "type" becomes "" and matches no branch. A non-string "type" makes
                    // GetString throw, and the message is dropped by the outer catch.
                    string type = typeElem.GetString() ?? "";

                    // DragMove throws InvalidOperationException unless the left mouse button is
                    // currently down. The page may send this message after the button is released,
                    // so the error is swallowed.
                    if (type == "startDrag")
                    {
                        try
                        {
                            this.DragMove();
                        }
                        catch { }
                    }
                    else if (type == "ffs_minimize")
                    {
                        this.WindowState = WindowState.Minimized;
                    }
                    else if (type == "ffs_close")
                    {
                        // Close goes through the Closing handler in the constructor, so the
                        // configured close action decides whether the app hides, minimizes or
                        // exits.
                        this.Close();
                    }
                    else if (type == "ffs_open_url")
                    {
                        // Checks run in a fixed order and the first match wins. The exact store
                        // review URI opens the native rate-and-review dialog. A URL containing the
                        // subscription marker or the courtesy marker starts a Store purchase for
                        // the matching product id. Any other URL is opened only if
                        // IsOpenableLinkScheme accepts it; file paths, relative links and other
                        // schemes are dropped without a reply.
                        if (doc.RootElement.TryGetProperty("url", out var urlElem))
                        {
                            string? url = urlElem.GetString();
                            if (!string.IsNullOrEmpty(url))
                            {
                                if (url.Equals("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID", StringComparison.OrdinalIgnoreCase))
                                {
                                    _ = HandleNativeStoreRateAndReviewAsync();
                                }
                                else if (url.Contains("aka.ms/BrinoRioSub", StringComparison.OrdinalIgnoreCase))
                                {
                                    _ = HandleMicrosoftStorePurchaseAsync("YOUR_SUBSCRIPTION_PRODUCT_ID");
                                }
                                else if (url.Contains("aka.ms/BrinoRioCourtesy", StringComparison.OrdinalIgnoreCase))
                                {
                                    _ = HandleMicrosoftStorePurchaseAsync("YOUR_COURTESY_PRODUCT_ID");
                                }
                                else if (IsOpenableLinkScheme(url))
                                {
                                    // On .NET Core, UseShellExecute defaults to false, and
                                    // Process.Start then treats the string as an executable path.
                                    // Setting it true lets the shell hand the URL to the default
                                    // browser or Store handler.
                                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                                }
                            }
                        }
                    }
                    else if (type == "request_unlock_hwid_pix")
                    {
                        // Sets the pattern the later asynchronous branches follow. The service
                        // call runs on the thread pool, the result is marshalled to the UI thread,
                        // webView and CoreWebView2 are null-checked because the view may not be
                        // ready or may be gone, and posting errors are swallowed. If the service
                        // call itself throws, the discarded task faults and the page receives no
                        // reply.
                        _ = Task.Run(async () =>
                        {
                            var (success, orderId, error) = await LicenseManager.Instance.RequestUnlockHwidPixAsync();
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    if (webView != null && webView.CoreWebView2 != null)
                                    {
                                        // The reply type "unlock_hwid_pix_requested" is what the
                                        // page listens for after sending request_unlock_hwid_pix.
                                        // The tuple fields are forwarded unchanged.
                                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                        {
                                            type = "unlock_hwid_pix_requested",
                                            success = success,
                                            orderId = orderId,
                                            error = error
                                        }));
                                    }
                                }
                                catch { }
                            });
                        });
                    }
                    else if (type == "request_pix_otp")
                    {
                        // Without an "email" property nothing happens and no reply is sent. A null
                        // email is passed on as an empty string.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, orderId, maskedEmail) = await LicenseManager.Instance.RequestPixOtpAsync(email);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "pix_otp_requested",
                                                success = success,
                                                orderId = orderId,
                                                maskedEmail = maskedEmail
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "verify_pix_otp")
                    {
                        // Both email and code must be present, otherwise the message is ignored
                        // with no reply.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) &&
                            doc.RootElement.TryGetProperty("code", out var codeElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string code = codeElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, message) = await LicenseManager.Instance.VerifyPixOtpAsync(email, code);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "pix_otp_verified",
                                                success = success,
                                                message = message
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "request_unlock_otp")
                    {
                        // Needs email and orderId. The orderId sent here is typically the one
                        // returned in an earlier pix_otp_requested or unlock_hwid_pix_requested
                        // reply, and the page passes it back.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) &&
                            doc.RootElement.TryGetProperty("orderId", out var orderIdElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string orderId = orderIdElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, maskedEmail) = await LicenseManager.Instance.RequestUnlockOtpAsync(email, orderId);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "unlock_otp_requested",
                                                success = success,
                                                maskedEmail = maskedEmail
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "verify_unlock_otp")
                    {
                        // All three properties are required. Missing any one of them means no
                        // verification call and no reply.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) &&
                            doc.RootElement.TryGetProperty("orderId", out var orderIdElem) &&
                            doc.RootElement.TryGetProperty("code", out var codeElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string orderId = orderIdElem.GetString() ?? "";
                            string code = codeElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                // The expiry timestamp, order id and transaction type from the
                                // service are copied into the reply as-is, so their formats are
                                // whatever VerifyUnlockOtpAsync returns.
                                var (success, message, absoluteExpiryTs, pixOrderId, transactionType) = await LicenseManager.Instance.VerifyUnlockOtpAsync(email, orderId, code);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "unlock_otp_verified",
                                                success = success,
                                                message = message,
                                                absoluteExpiryTs = absoluteExpiryTs,
                                                pixOrderId = pixOrderId,
                                                transactionType = transactionType
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "update_language")
                    {
                        // Maps the page's language label to a two-letter code. The Portuguese
                        // labels are checked first, then prefixes in a fixed order. Examples:
                        // "Português (BR)" gives pt and "en-US" gives en. "ja" matches nothing, so
                        // ServerLanguage and config.Language keep their previous values, but the
                        // save and refresh below still run.
                        if (doc.RootElement.TryGetProperty("lang", out var langElem))
                        {
                            string lang = langElem.GetString() ?? "";
                            // ToLower is applied to each test, so "PT-br" and "EN" match as well
                            // as lower-case forms.
                            if (lang == "Português (BR)" || lang == "Português" || lang.ToLower().StartsWith("pt"))
                            {
                                LauncherManager.ServerLanguage = "pt";
                                config.Language = "pt";
                            }
                            else if (lang.ToLower().StartsWith("en"))
                            {
                                LauncherManager.ServerLanguage = "en";
                                config.Language = "en";
                            }
                            else if (lang.ToLower().StartsWith("es"))
                            {
                                LauncherManager.ServerLanguage = "es";
                                config.Language = "es";
                            }
                            else if (lang.ToLower().StartsWith("fr"))
                            {
                                LauncherManager.ServerLanguage = "fr";
                                config.Language = "fr";
                            }
                            else if (lang.ToLower().StartsWith("pl"))
                            {
                                LauncherManager.ServerLanguage = "pl";
                                config.Language = "pl";
                            }
                            else if (lang.ToLower().StartsWith("ru"))
                            {
                                LauncherManager.ServerLanguage = "ru";
                                config.Language = "ru";
                            }
                            else if (lang.ToLower().StartsWith("de"))
                            {
                                LauncherManager.ServerLanguage = "de";
                                config.Language = "de";
                            }
                            // The config is saved before the tray menu and window title are
                            // rebuilt, so both are refreshed after the language change even when
                            // no branch above matched.
                            SaveConfig();
                            SystemTray.BuildContextMenu();
                            UpdateWindowTitle();
                        }
                    }
                    else if (type == "update_theme")
                    {
                        // The theme name is stored without validation. A missing "theme" property
                        // leaves the config untouched, while an explicit null becomes an empty
                        // string.
                        if (doc.RootElement.TryGetProperty("theme", out var themeElem))
                        {
                            string theme = themeElem.GetString() ?? "";
                            config.Theme = theme;
                            SaveConfig();
                        }
                    }
                    else if (type == "get_app_version")
                    {
                        // SyncLanguageToServer runs before the version read, every time the page
                        // asks for versions. This is usually early in the page's life.
                        LauncherManager.SyncLanguageToServer();
                        string scriptVersion = LauncherManager.GetScriptVersion();
                        
                        var pythonLauncher = App.PythonLauncher;
                        // Reports false when App.PythonLauncher has not been created, instead of
                        // throwing.
                        bool serverRunning = pythonLauncher != null && pythonLauncher.IsServerRunning();

                        // canary repeats scriptVersion, so the page receives the same value under
                        // two keys.
                        var response = new
                        {
                            type = "app_version",
                            launcherVersion = "2.1.62.0",
                            scriptVersion = scriptVersion,
                            canary = scriptVersion,
                            serverRunning = serverRunning
                        };
                        // Unlike the background branches, there is no null check here. This code
                        // runs synchronously in response to a message from this same view, so
                        // CoreWebView2 already exists.
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "get_display_config")
                    {
                        // When DisplayManager has no active display id, the page is told "main".
                        var response = new
                        {
                            type = "display_config_update",
                            displays = DisplayManager.Displays,
                            active = DisplayManager.ActiveDisplayId ?? "main"
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "set_activation")
                    {
                        // No-op: Activation removed, managed via Microsoft Store now.
                    }
                    else if (type == "get_license_status")
                    {
                        // An activated license also marks the store rating as done, but only once.
                        // After HasRatedStore becomes true, the check skips the save on later
                        // status requests.
                        bool status = LicenseManager.Instance.IsActivated;
                        if (status && !UserPreferencesService.Instance.Preferences.HasRatedStore)
                        {
                            UserPreferencesService.Instance.Preferences.HasRatedStore = true;
                            UserPreferencesService.Instance.Save();
                        }
                        string manufacturer = SupportLedService.Instance.GetActiveBrand();
                        bool ledBoost = SupportLedService.Instance.GetActiveBoostActive();
                        // invisibleMode is always false. The ffFlux* animation values are
                        // constants, identical to those sent in support_config_update, so both
                        // replies style the page the same way.
                        var response = new { 
                            type = "license_status_update", 
                            status = status,
                            licenseServerOnline = LicenseManager.Instance.LastServerOnline,
                            hasPendingCheckout = LicenseManager.Instance.HasPendingCheckout,
                            interruptionReported = LicenseManager.Instance.InterruptionReported,
                            invisibleMode = false,
                            manufacturer = manufacturer,
                            ledBoost = ledBoost,
                            ffFluxDuration = "4s",
                            ffFluxEasing = "ease",
                            ffFluxMinOpacity = 0.7,
                            ffFluxGlowDuration = "left 2.5s, right 2.2s",
                            ffFluxGlowEasing = "linear"
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "get_support_config")
                    {
                        // Brand and LED boost come from SupportLedService at request time, so
                        // repeated requests reflect any change made by that service.
                        string manufacturer = SupportLedService.Instance.GetActiveBrand();
                        bool ledBoost = SupportLedService.Instance.GetActiveBoostActive();
                        var response = new 
                        { 
                            type = "support_config_update", 
                            manufacturer = manufacturer,
                            ledBoost = ledBoost,
                            ffFluxDuration = "4s",
                            ffFluxEasing = "ease",
                            ffFluxMinOpacity = 0.7,
                            ffFluxGlowDuration = "left 2.5s, right 2.2s",
                            ffFluxGlowEasing = "linear"
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "get_pid_limit")
                    {
                        // Only the Free tier is limited, to 3. Every other tier gets 100.
                        bool isFree = LicenseManager.Instance.CurrentTier == LicenseManager.LicenseTier.Free;
                        int limit = isFree ? 3 : 100;

                        var response = new
                        {
                            type = "pid_limit_update",
                            limit = limit
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "update_settings")
                    {
                        // Only keys present in "settings" change. ApplyCpuLimit receives the whole
                        // settings element first, then each known key is copied into
                        // LauncherManager, and SaveSettings persists everything once at the end. A
                        // value of the wrong JSON kind, such as a string where GetBoolean is
                        // called, throws. The outer catch then drops the message, so later keys
                        // are skipped and SaveSettings is not reached.
                        if (doc.RootElement.TryGetProperty("settings", out var settings))
                        {
                            CpuLimitService.Instance.ApplyCpuLimit(settings);

                            if (settings.TryGetProperty("playerLang", out var pLang))
                            {
                                // Converts the page's two-letter code to the three-letter form
                                // kept by LauncherManager. Any other value, including null,
                                // becomes "por". Example: "de" becomes "ger", and get_settings
                                // maps it back to "de". "it" becomes "por" and comes back as "pt".
                                LauncherManager.PlayerLang = pLang.GetString() switch
                                {
                                    "en" => "eng",
                                    "es" => "spa",
                                    "pl" => "pol",
                                    "fr" => "fre",
                                    "ru" => "rus",
                                    "de" => "ger",
                                    _ => "por"
                                };
                            }
                            if (settings.TryGetProperty("returnToBack", out var r))
                            {
                                LauncherManager.ReturnToBackOnExit = r.GetBoolean();
                            }
                            if (settings.TryGetProperty("selectionMesh", out var sm))
                            {
                                // An empty or null value falls back to "full". The reset handler
                                // uses "off", so the default depends on which path set it.
                                LauncherManager.SelectionMeshMode = string.IsNullOrEmpty(sm.GetString()) ? "full" : sm.GetString()!;
                            }
                            if (settings.TryGetProperty("hitboxDebug", out var hd))
                            {
                                // An empty or null value falls back to "red".
                                LauncherManager.HitboxDebug = string.IsNullOrEmpty(hd.GetString()) ? "red" : hd.GetString()!;
                            }
                            if (settings.TryGetProperty("launchPerfLog", out var lpl))
                            {
                                LauncherManager.LaunchPerfLog = lpl.GetBoolean();
                            }
                            if (settings.TryGetProperty("promptResize", out var prValue))
                            {
                                LauncherManager.PromptResizeOnWindowChange = prValue.GetBoolean();
                            }
                            // If both key names are sent, "selectMonitor" wins because || stops at
                            // the first success. An empty value becomes "1", the same default the
                            // reset handler uses.
                            if (settings.TryGetProperty("selectMonitor", out var smValue) || settings.TryGetProperty("selectedMonitorId", out smValue))
                            {
                                LauncherManager.SelectedMonitorId = string.IsNullOrEmpty(smValue.GetString()) ? "1" : smValue.GetString()!;
                            }
                            if (settings.TryGetProperty("customAppNames", out var canValue))
                            {
                                LauncherManager.CustomAppNames = canValue.GetString() ?? "";
                            }
                            // Accepts either key name. "customConfirmFix" takes priority when both
                            // are present.
                            if (settings.TryGetProperty("customConfirmFix", out var ccfValue) || settings.TryGetProperty("customResolutionAutoConfirm", out ccfValue))
                            {
                                LauncherManager.CustomResolutionAutoConfirm = ccfValue.GetBoolean();
                            }
                            if (settings.TryGetProperty("customTelemetryInterval", out var ctiValue))
                            {
                                // GetInt32 throws for a non-integer number such as 2.5, or for a
                                // string such as "30". That aborts the rest of the update, as
                                // described above.
                                LauncherManager.CustomTelemetryInterval = ctiValue.GetInt32();
                            }
                            if (settings.TryGetProperty("useAppTelemetry", out var uatValue))
                            {
                                LauncherManager.UseAppTelemetry = uatValue.GetBoolean();
                            }
                            if (settings.TryGetProperty("appDiscordAccount", out var adaValue))
                            {
                                LauncherManager.AppDiscordAccount = adaValue.GetString() ?? "";
                            }
                            if (settings.TryGetProperty("useWebhook", out var uwValue))
                            {
                                LauncherManager.UseWebhook = uwValue.GetBoolean();
                            }
                            if (settings.TryGetProperty("webhookUrl", out var wuValue))
                            {
                                LauncherManager.WebhookUrl = wuValue.GetString() ?? "";
                            }
                            if (settings.TryGetProperty("telemetryNotify", out var tnValue))
                            {
                                LauncherManager.TelemetryNotify = tnValue.GetBoolean();
                            }
                            // A JSON null becomes "guid", matching the reset default.
                            if (settings.TryGetProperty("gameExtension", out var geValue))
                            {
                                LauncherManager.GameExtension = geValue.GetString() ?? "guid";
                            }
                            if (settings.TryGetProperty("enableOpenGlLimit", out var openGlValue))
                            {
                                LauncherManager.EnableOpenGlLimit = openGlValue.GetBoolean();
                            }
                            if (settings.TryGetProperty("enableGoalCounter", out var gcValue))
                            {
                                LauncherManager.EnableGoalCounter = gcValue.GetBoolean();
                            }
                            if (settings.TryGetProperty("skipIntro", out var skipIntroVal))
                            {
                                LauncherManager.SkipIntro = skipIntroVal.GetBoolean();
                            }
                            if (settings.TryGetProperty("windowMode", out var wmVal))
                            {
                                // Kept as a string. A null becomes "0", which is also the reset
                                // value.
                                LauncherManager.WindowMode = wmVal.GetString() ?? "0";
                            }
                            if (settings.TryGetProperty("explicitLanguageSelected", out var explLang))
                            {
                                LauncherManager.ExplicitLanguageSelected = explLang.GetBoolean();
                            }
                            // The value must be a JSON string. Only "0", "5", "10" and "15" are
                            // accepted; any other string, such as "30", becomes 15. A JSON number
                            // makes GetString throw.
                            if (settings.TryGetProperty("demoRecRewindSeconds", out var dsVal))
                            {
                                string val = dsVal.GetString() ?? "15";
                                LauncherManager.DemoRecRewindSeconds = val switch
                                {
                                    "5" => 5,
                                    "10" => 10,
                                    "15" => 15,
                                    "0" => 0,
                                    _ => 15
                                };
                            }
                            if (settings.TryGetProperty("liveHud", out var hudVal))
                            {
                                // An empty or null value becomes "off".
                                LauncherManager.LiveHud = string.IsNullOrEmpty(hudVal.GetString()) ? "off" : hudVal.GetString()!;
                            }
                            LauncherManager.SaveSettings();
                        }
                    }
                    else if (type == "get_settings")
                    {
                        // The reported interval is based on TelemetryInterval, not the stored
                        // CustomTelemetryInterval, and is raised to a floor by the active
                        // notification channels. Example: with an interval of 5, TelemetryNotify
                        // alone reports 15, UseWebhook alone reports 10, and both report 15.
                        int telemetryInterval = LauncherManager.TelemetryInterval;
                        if (LauncherManager.TelemetryNotify)
                        {
                            telemetryInterval = Math.Max(telemetryInterval, 15);
                        }
                        if (LauncherManager.UseWebhook)
                        {
                            telemetryInterval = Math.Max(telemetryInterval, 10);
                        }

                        var response = new
                        {
                            type = "settings_update",
                            settings = new
                            {
                                playerLang = LauncherManager.PlayerLang switch
                                {
                                    "eng" => "en",
                                    "spa" => "es",
                                    "pol" => "pl",
                                    "fre" => "fr",
                                    "rus" => "ru",
                                    "ger" => "de",
                                    _ => "pt"
                                },
                                returnToBack = LauncherManager.ReturnToBackOnExit,
                                selectionMesh = LauncherManager.SelectionMeshMode,
                                hitboxDebug = LauncherManager.HitboxDebug,
                                launchPerfLog = LauncherManager.LaunchPerfLog,
                                promptResize = LauncherManager.PromptResizeOnWindowChange,
                                selectedMonitorId = LauncherManager.SelectedMonitorId,
                                customAppNames = LauncherManager.CustomAppNames,
                                customConfirmFix = LauncherManager.CustomResolutionAutoConfirm,
                                customTelemetryInterval = telemetryInterval,
                                useAppTelemetry = LauncherManager.UseAppTelemetry,
                                appDiscordAccount = LauncherManager.AppDiscordAccount,
                                useWebhook = LauncherManager.UseWebhook,
                                webhookUrl = LauncherManager.WebhookUrl,
                                telemetryNotify = LauncherManager.TelemetryNotify,
                                gameExtension = LauncherManager.GameExtension,
                                enableOpenGlLimit = LauncherManager.EnableOpenGlLimit,
                                enableGoalCounter = LauncherManager.EnableGoalCounter,
                                skipIntro = LauncherManager.SkipIntro,
                                windowMode = LauncherManager.WindowMode,
                                explicitLanguageSelected = LauncherManager.ExplicitLanguageSelected,
                                demoRecRewindSeconds = LauncherManager.DemoRecRewindSeconds.ToString(),
                                liveHud = LauncherManager.LiveHud,
                                cpuLimitEnabled = CpuLimitService.Instance.Preferences.CpuLimitEnabled,
                                activeCpuVendor = CpuLimitService.Instance.ActiveVendor,
                                    cpuAffinityMask = CpuLimitService.Instance.GetEffectiveMask(),
                                    cpuPriorityMode = CpuLimitService.Instance.Preferences.CpuPriorityMode,
                                    cpuMaskMode = CpuLimitService.Instance.Preferences.CpuMaskMode,
                                    cpuSmtMode = CpuLimitService.Instance.Preferences.CpuSmtMode,
                                    cpuGeometry = CpuLimitService.Instance.GetCpuGeometry(),
                                    ffGeometry = CpuLimitService.Instance.GetFfGeometry(),
                                    cpuIsHybrid = CpuLimitService.Instance.IsHybrid,
                                    physicalCoresCount = CpuLimitService.Instance.DetectedInfo.PhysicalCoresCount
                            }
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "reset_game_settings_to_default")
                    {
                        // Resets the game-related settings and saves them. SkipIntro,
                        // ExplicitLanguageSelected and every CPU limit preference are not touched
                        // here, so the reply reads SkipIntro, WindowMode and the CPU fields from
                        // their current state.
                        LauncherManager.SelectionMeshMode = "off";
                        LauncherManager.HitboxDebug = "off";
                        LauncherManager.LaunchPerfLog = false;
                        LauncherManager.EnableOpenGlLimit = false;
                        LauncherManager.EnableGoalCounter = false;
                        LauncherManager.WindowMode = "0";
                        LauncherManager.GameExtension = "guid";
                        LauncherManager.ReturnToBackOnExit = true;
                        LauncherManager.DemoRecRewindSeconds = 15;
                        LauncherManager.LiveHud = "off";
                        LauncherManager.PromptResizeOnWindowChange = true;
                        LauncherManager.CustomResolutionAutoConfirm = false;
                        LauncherManager.UseAppTelemetry = true;
                        LauncherManager.CustomAppNames = "discord";
                        LauncherManager.AppDiscordAccount = "";
                        LauncherManager.UseWebhook = false;
                        LauncherManager.WebhookUrl = "";
                        LauncherManager.TelemetryNotify = false;
                        LauncherManager.CustomTelemetryInterval = 0;
                        LauncherManager.PlayerLang = "por";

                        LauncherManager.SelectedMonitorId = "1";
                        LauncherManager.SaveSettings();
                        
                        // Both flags were just set to false, so neither Max call applies and the
                        // reported interval is always 0.
                        int telemetryInterval = 0;
                        if (LauncherManager.TelemetryNotify) telemetryInterval = Math.Max(telemetryInterval, 15);
                        if (LauncherManager.UseWebhook) telemetryInterval = Math.Max(telemetryInterval, 10);
                        
                        // The reply is built from literals matching the assignments above instead
                        // of reading them back. A change to one default must be made in both
                        // places to keep the page in sync.
                        var response = new
                        {
                            type = "settings_update",
                            settings = new
                            {
                                playerLang = "pt",
                                returnToBack = true,
                                selectionMesh = "off",
                                hitboxDebug = "off",
                                launchPerfLog = false,
                                promptResize = true,
                                selectedMonitorId = "1",
                                customAppNames = "discord",
                                customConfirmFix = false,
                                customTelemetryInterval = telemetryInterval,
                                useAppTelemetry = true,
                                appDiscordAccount = "",
                                useWebhook = false,
                                webhookUrl = "",
                                telemetryNotify = false,
                                gameExtension = "guid",
                                enableOpenGlLimit = false,
                                enableGoalCounter = false,
                                windowMode = LauncherManager.WindowMode,
                                skipIntro = LauncherManager.SkipIntro,
                                explicitLanguageSelected = false,
                                demoRecRewindSeconds = "15",
                                liveHud = "off",
                                cpuLimitEnabled = CpuLimitService.Instance.Preferences.CpuLimitEnabled,
                                activeCpuVendor = CpuLimitService.Instance.ActiveVendor,
                                    cpuAffinityMask = CpuLimitService.Instance.GetEffectiveMask(),
                                    cpuPriorityMode = CpuLimitService.Instance.Preferences.CpuPriorityMode,
                                    cpuMaskMode = CpuLimitService.Instance.Preferences.CpuMaskMode,
                                    cpuSmtMode = CpuLimitService.Instance.Preferences.CpuSmtMode,
                                    cpuGeometry = CpuLimitService.Instance.GetCpuGeometry(),
                                    ffGeometry = CpuLimitService.Instance.GetFfGeometry(),
                                    cpuIsHybrid = CpuLimitService.Instance.IsHybrid,
                                    physicalCoresCount = CpuLimitService.Instance.DetectedInfo.PhysicalCoresCount
                            }
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
                    }
                    else if (type == "launch")
                    {
                        // When the prompt is enabled, answering No or closing the box cancels the
                        // launch without any reply to the page.
                        if (LauncherManager.PromptResizeOnWindowChange)
                        {
                            var result = System.Windows.MessageBox.Show(
                                "Esteja ciente de que o jogo pode ajustar a resolução ao alterar o monitor selecionado. Deseja prosseguir?",
                                "BrinoRio",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question
                            );
                            if (result != MessageBoxResult.Yes)
                            {
                                return;
                            }
                        }

                        try
                        {
                            // A missing value, or the value "BrinoRio2", means the game
                            // has not written its own token yet, so the launch is refused. A
                            // registry read error is swallowed and the launch continues.
                            string token = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\EA Sports\EA SPORTS FC 26", "Source", null) as string ?? "";
                            if (token == "BrinoRio2" || string.IsNullOrEmpty(token))
                            {
                                System.Windows.MessageBox.Show(
                                    "⚠️ Atenção: O EA SPORTS FC 26 ainda não iniciou no seu computador ou não registrou o seu token.\n\n" +
                                    "Por favor, abra o EA SPORTS FC 26 manualmente, realize o login/entre no menu principal (até a Home do jogo carregar) e tente conectar o BrinoRio novamente.",
                                    "Telemetria: Token Ausente",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning
                                );
                                return;
                            }
                        }
                        catch { }

                        // If the server is already running, success is reported at once and
                        // nothing is launched again.
                        var serverRunning = App.PythonLauncher != null && App.PythonLauncher.IsServerRunning();
                        if (serverRunning)
                        {
                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "launch_status", success = true }));
                            return;
                        }

                        // LaunchAll is called with forced: true, then the code below waits for it
                        // to publish the game process handle.
                        LauncherManager.LaunchAll(forced: true);

                        // Wait up to 6000 ms for PythonLauncher process handle to be set
                        int retries = 0;
                        // Polls every 50 ms up to 120 times and stops as soon as the handle
                        // appears. The loop runs on the UI thread that raised this message, so the
                        // window does not process input while it waits.
                        while (BrinoRio.Services.PythonLauncher.ActiveGameStatus.Process == null && retries < 120)
                        {
                            System.Threading.Thread.Sleep(50);
                            retries++;
                        }

                        // Counts as success if either the process handle was set or the server now
                        // reports running. Example: the handle is still null after 6 s but the
                        // server is up, so success is still true.
                        bool gameStillRunning = BrinoRio.Services.PythonLauncher.ActiveGameStatus.Process != null || 
                                               (App.PythonLauncher != null && App.PythonLauncher.IsServerRunning());

                        // Retrieve dynamic SDL output window from runtime options
                        string sdlOut = LauncherManager.SelectedMonitorId.Equals("MainWindow", StringComparison.OrdinalIgnoreCase) ? "0" : LauncherManager.SelectedMonitorId;

                        string postMsg = System.Text.Json.JsonSerializer.Serialize(new { 
                            type = "launch_status", 
                            success = gameStillRunning,
                            sdlOut = sdlOut
                        });
                        webView.CoreWebView2.PostWebMessageAsJson(postMsg);

                        // Trigger one-time rate and review request pop-up using Microsoft Store C# API
                        _ = HandleNativeStoreRateAndReviewAsync();
                    }
                    else if (type == "ff_claim_purchased_sku")
                    {
                        // Sends a POST with the machine name and chosen SKU on the thread pool,
                        // with a 6 s timeout. The response status, timeouts and errors are all
                        // ignored, and the page gets no reply.
                        if (doc.RootElement.TryGetProperty("sku", out var skuElem))
                        {
                            string chosenSku = skuElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    using (var client = new HttpClient())
                                    {
                                        client.Timeout = TimeSpan.FromSeconds(6);
                                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_TELEMETRY_TOKEN");
                                        var content = new StringContent(
                                            System.Text.Json.JsonSerializer.Serialize(new { host_id = Environment.MachineName, sku = chosenSku }),
                                            System.Text.Encoding.UTF8,
                                            "application/json"
                                        );
                                        await client.PostAsync("https://backend.example/api/v1/user/skus/claim", content);
                                    }
                                }
                                catch { }
                            });
                        }
                    }
                    else if (type == "msstore_purchase_prod")
                    {
                        // The product id is forwarded as given. A null becomes an empty string and
                        // is passed to the Store purchase anyway; the outcome arrives later as
                        // msstore_purchase_result.
                        if (doc.RootElement.TryGetProperty("prod_id", out var prodIdElem))
                        {
                            string prodId = prodIdElem.GetString() ?? "";
                            _ = HandleMicrosoftStorePurchaseAsync(prodId);
                        }
                    }
                    else if (type == "msstore_activate_adcolony_sku")
                    {
                        // Activation runs on the thread pool so it cannot stall the UI thread.
                        // Errors are only written to the console, and no reply is posted.
                        if (doc.RootElement.TryGetProperty("sku", out var skuElem))
                        {
                            string sku = skuElem.GetString() ?? "";
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    BrinoRio.Core.Bootstrap.AdColonyHelper.ActivateActiveAdColony(sku);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error in C# adcolony activation: " + ex.Message);
                                }
                            });
                        }
                    }
                    else if (type == "msstore_request_inbox_pw_account_email")
                    {
                        // The email is handed to HandleMicrosoftStoreInboxRequestAsync without
                        // awaiting, so any reply depends on that method.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            _ = HandleMicrosoftStoreInboxRequestAsync(email);
                        }
                    }
                    else if (type == "ff_request_inbox_pw_account_email")
                    {
                        // Everything returned by RequestInboxPwAccountEmailAsync is forwarded,
                        // plus the email the page sent. The page can therefore match the reply to
                        // its request and keep the inbox token for the later status check.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, code, message, entitlements, proAccountsEntitlements, expiryTs, inboxToken, trialDays, purchaseDate, activeSkus, genericEntitlements, legacyProActive) = await LicenseManager.Instance.RequestInboxPwAccountEmailAsync(email);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_inbox_pw_account_response",
                                                success = success,
                                                code = code,
                                                email = email,
                                                message = message,
                                                entitlements = entitlements,
                                                proAccountsEntitlements = proAccountsEntitlements,
                                                legacyProActive = legacyProActive,
                                                expiryTs = expiryTs,
                                                inboxToken = inboxToken,
                                                trialDays = trialDays,
                                                purchaseDate = purchaseDate,
                                                activeSkus = activeSkus,
                                                genericEntitlements = genericEntitlements
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "msstore_check_inbox_pw_account_status")
                    {
                        // Requires both email and token, then delegates to
                        // HandleMicrosoftStoreInboxCheckAsync without awaiting.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) && doc.RootElement.TryGetProperty("token", out var tokenElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string token = tokenElem.GetString() ?? "";
                            _ = HandleMicrosoftStoreInboxCheckAsync(email, token);
                        }
                    }
                    else if (type == "ff_check_inbox_pw_account_status")
                    {
                        // Posts the account status first, then applies its effects on the UI
                        // thread. On success it grants remote allowances and may refresh the page
                        // and start a pending payment check. On the purge code it clears
                        // allowances instead.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) && doc.RootElement.TryGetProperty("token", out var tokenElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string token = tokenElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, code, message, entitlements, proAccountsEntitlements, expiryTs, trialDays, trialExpired, purchaseDate, activeSkus, genericEntitlements, legacyProActive, pendingInbox) = await LicenseManager.Instance.CheckInboxPwAccountStatusAsync(email, token);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_inbox_pw_account_status_response",
                                                success = success,
                                                code = code,
                                                email = email,
                                                message = message,
                                                entitlements = entitlements,
                                                proAccountsEntitlements = proAccountsEntitlements,
                                                legacyProActive = legacyProActive,
                                                expiryTs = expiryTs,
                                                trialDays = trialDays,
                                                trialExpired = trialExpired,
                                                purchaseDate = purchaseDate,
                                                activeSkus = activeSkus,
                                                genericEntitlements = genericEntitlements,
                                                pendingInbox = pendingInbox
                                            }));
                                        }
                                        // Allowances are only ever switched on here, never off.
                                        // StutterEraseBlur is allowed by either its own or the
                                        // AntiBanPro entitlement. AutoQualityObama needs its own
                                        // entitlement. PcTweaks is allowed by any of five
                                        // conditions. needRefresh collects the triggers, so
                                        // RefreshWebViewStatus runs at most once. Example: only
                                        // AutoQualityObama is entitled and its SKU is active, so
                                        // one allowance is set and one refresh happens.
                                        if (success)
                                        {
                                            // Records which account the current entitlements came
                                            // from, before any allowance is changed.
                                            BrinoRio.Services.LicenseManager.Instance.LastAccountEntitlementEmail = email;
                                            bool needRefresh = false;

                                            if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AntiBanPro) || BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.StutterEraseBlur))
                                            {
                                                BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote = true;
                                                if (BrinoRio.Services.LicenseManager.Instance.IsStutterEraseBlurSkuActive())
                                                {
                                                    needRefresh = true;
                                                }
                                            }
                                            if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AutoQualityObama))
                                            {
                                                BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote = true;
                                                if (BrinoRio.Services.LicenseManager.Instance.IsAutoQualityObamaSkuActive())
                                                {
                                                    needRefresh = true;
                                                }
                                            }
                                            if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.Fps) ||
                                                BrinoRio.Services.LicenseManager.Instance.HasDisplayEntitlement(BrinoRio.Services.SkuFamily.LockedDisplay) ||
                                                BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.ScreenshotPro) ||
                                                BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AntiBanPro) || 
                                                BrinoRio.Services.LicenseManager.Instance.IsProActive())
                                            {
                                                BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote = true;
                                                // This trigger is inverted compared with the other
                                                // two: the refresh is requested when the locked
                                                // display feature is not active.
                                                if (!BrinoRio.Services.LicenseManager.Instance.IsLockedDisplayFeatureActive())
                                                {
                                                    needRefresh = true;
                                                }
                                            }
                                            
                                            if (needRefresh)
                                            {
                                                RefreshWebViewStatus();
                                            }

                                            // The pending payment check runs on its own pool task
                                            // so the UI thread is not held. It starts whenever any
                                            // one of the four activity checks is true.
                                            if (BrinoRio.Services.LicenseManager.Instance.IsFpsSkuActive() || BrinoRio.Services.LicenseManager.Instance.IsLockedDisplayFeatureSkuActive() || BrinoRio.Services.LicenseManager.Instance.IsAntiBanProSkuActive() || BrinoRio.Services.LicenseManager.Instance.IsProActive())
                                            {
                                                _ = Task.Run(async () => { await BrinoRio.Services.LicenseManager.Instance.CheckPendingPixEntitlementAsync(); });
                                            }
                                        }
                                        else
                                        {
                                            // Only the purge code changes anything on failure;
                                            // other failure codes leave all allowances as they
                                            // were.
                                            if (code == "sku_entitlement_purge_required")
                                            {
                                                // Records whether any allowance was on before
                                                // clearing all three. The refresh then runs only
                                                // when something actually changed. Example: a second
                                                // purge reply in a row finds all false and skips the
                                                // refresh.
                                                bool clearedSku = BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote || 
                                                                  BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote ||
                                                                  BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote;

                                                BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote = false;
                                                BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote = false;
                                                BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote = false;
                                                if (clearedSku)
                                                {
                                                    RefreshWebViewStatus();
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                });
                                return;
                            });
                        }
                    }
                    else if (type == "ff_request_reset_email")
                    {
                        // The outer try covers the request call too. If RequestResetEmailAsync
                        // throws, the page gets no ff_reset_email_response at all rather than a
                        // failure reply.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                bool success = await LicenseManager.Instance.RequestResetEmailAsync();
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_reset_email_response",
                                                success = success
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            }
                            catch { }
                        });
                    }
                    else if (type == "ff_activate_key")
                    {
                        if (doc.RootElement.TryGetProperty("key", out var keyElem))
                        {
                            // Surrounding whitespace is trimmed before activation, so " ABC " is
                            // sent as "ABC". The trimmed key is echoed back as log_key.
                            string key = keyElem.GetString()?.Trim() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, sku) = await LicenseManager.Instance.ActivateInboxPwKeyAsync(key);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_activate_key_response",
                                                success = success,
                                                sku = sku,
                                                log_key = key
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "ff_web_check_pending_status")
                    {
                        // Uses the same status call as ff_check_inbox_pw_account_status, but with
                        // an empty token, and the reply leaves out the entitlement lists. On
                        // success it always refreshes the page. Its pending payment check, unlike
                        // the one above, does not count IsProActive.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, code, message, entitlements, proAccountsEntitlements, expiryTs, trialDays, trialExpired, purchaseDate, activeSkus, genericEntitlements, legacyProActive, pendingInbox) = await LicenseManager.Instance.CheckInboxPwAccountStatusAsync(email, "");
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_web_check_pending_status_response",
                                                success = success,
                                                code = code,
                                                email = email,
                                                message = message,
                                                expiryTs = expiryTs,
                                                trialDays = trialDays,
                                                trialExpired = trialExpired,
                                                purchaseDate = purchaseDate,
                                                activeSkus = activeSkus,
                                                genericEntitlements = genericEntitlements,
                                                pendingInbox = pendingInbox
                                            }));
                                        }
                                        if (success)
                                        {
                                            BrinoRio.Services.LicenseManager.Instance.LastAccountEntitlementEmail = email;
                                            
                                            // The same allowance rules as the token-based check,
                                            // but without tracking whether a refresh is needed,
                                            // because the refresh below is unconditional.
                                            if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AntiBanPro) || BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.StutterEraseBlur))
                                            {
                                                BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote = true;
                                            }
                                               if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AutoQualityObama))
                                               {
                                                   BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote = true;
                                               }
                                               if (BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.Fps) ||
                                                   BrinoRio.Services.LicenseManager.Instance.HasDisplayEntitlement(BrinoRio.Services.SkuFamily.LockedDisplay) ||
                                                   BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.ScreenshotPro) ||
                                                   BrinoRio.Services.LicenseManager.Instance.HasSkuEntitlement(BrinoRio.Services.SkuFamily.AntiBanPro) || 
                                                   BrinoRio.Services.LicenseManager.Instance.IsProActive())
                                               {
                                                   BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote = true;
                                                }
                                            RefreshWebViewStatus();

                                            if (BrinoRio.Services.LicenseManager.Instance.IsFpsSkuActive() || BrinoRio.Services.LicenseManager.Instance.IsLockedDisplayFeatureSkuActive() || BrinoRio.Services.LicenseManager.Instance.IsAntiBanProSkuActive())
                                            {
                                                _ = Task.Run(async () => { await BrinoRio.Services.LicenseManager.Instance.CheckPendingPixEntitlementAsync(); });
                                            }
                                        }
                                        else
                                        {
                                            // Same purge handling as the token-based check: clear
                                            // all three allowances, and refresh only if at least
                                            // one was on before.
                                            if (code == "sku_entitlement_purge_required")
                                            {
                                                bool clearedSku = BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote || 
                                                                  BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote ||
                                                                  BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote;

                                                BrinoRio.Services.StutterEraseBlurService.Instance.Preferences.AllowedByRemote = false;
                                                BrinoRio.Services.AutoQualityObamaService.Instance.Preferences.AllowedByRemote = false;
                                                BrinoRio.Services.PcTweaksService.Instance.Preferences.AllowedByRemote = false;
                                                if (clearedSku)
                                                {
                                                    RefreshWebViewStatus();
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "ff_web_pair_telemetry")
                    {
                        // Pairing needs both email and code. The device id, message and DVR flag
                        // from CompleteWebPairingAsync are forwarded without being used here.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem) && doc.RootElement.TryGetProperty("code", out var codeElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            string code = codeElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, deviceId, message, dvrEnabled) = await TelemetryManager.Instance.CompleteWebPairingAsync(email, code);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_web_pair_telemetry_response",
                                                success = success,
                                                deviceId = deviceId,
                                                message = message,
                                                dvrEnabled = dvrEnabled
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "ff_forgot_pw_account_email")
                    {
                        // Forwards the service result, including any existing token, so the page
                        // can continue an account flow without requesting a new one.
                        if (doc.RootElement.TryGetProperty("email", out var emailElem))
                        {
                            string email = emailElem.GetString() ?? "";
                            _ = Task.Run(async () =>
                            {
                                var (success, code, message, existingToken) = await LicenseManager.Instance.ForgotPwAccountEmailAsync(email);
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                                            {
                                                type = "ff_forgot_pw_account_response",
                                                success = success,
                                                code = code,
                                                message = message,
                                                existingToken = existingToken
                                            }));
                                        }
                                    }
                                    catch { }
                                });
                            });
                        }
                    }
                    else if (type == "release_licenses_completed")
                    {
                        // The page reports that releasing is done, and the native side drops to
                        // the Free tier. The state is saved before the refresh so the refreshed
                        // status reads the Free tier.
                        BrinoRio.Services.LicenseManager.Instance.CurrentTier = BrinoRio.Services.LicenseManager.LicenseTier.Free;
                        BrinoRio.Services.LicenseManager.Instance.SaveLicenseState();
                        RefreshWebViewStatus();
                    }
                    else if (type == "extend_wait_10m")
                    {
                        // The two fixed variants extend the wait by 10 and 60 minutes. The config
                        // variant uses TelemetryManager.WaitingDurationExtendedMinutes.
                        BrinoRio.Services.TelemetryManager.Instance.ExtendWait(10);
                    }
                    else if (type == "extend_wait_1h")
                    {
                        BrinoRio.Services.TelemetryManager.Instance.ExtendWait(60);
                    }
                    else if (type == "extend_wait_config_settings")
                    {
                        TelemetryManager.Instance.ExtendWait(TelemetryManager.WaitingDurationExtendedMinutes);
                    }
                    else if (type == "unblock_capture")
                    {
                        BrinoRio.Services.TelemetryManager.Instance.UnblockCapture();
                    }
                    else if (type == "decline_game_found")
                    {
                        BrinoRio.Services.TelemetryManager.Instance.DeclineGameFound();
                    }
                    else if (type == "open_streamer_page")
                    {
                        // Only opens the local ready page when the relay client has a code. The
                        // code is escaped with Uri.EscapeDataString so characters such as & or
                        // spaces cannot break the query string.
                        if (!string.IsNullOrEmpty(BrinoRio.Core.Telemetry.DiscordRelayBotClient.Instance.Code))
                        {
                            string readyUrl = $"http://127.0.0.1:8000/telemetry_ready.html?code={Uri.EscapeDataString(BrinoRio.Core.Telemetry.DiscordRelayBotClient.Instance.Code)}&dm=1&uid=self";
                            ProcessStartInfo psi = new ProcessStartInfo
                            {
                                FileName = readyUrl,
                                UseShellExecute = true
                            };
                            Process.Start(psi);
                        }
                    }
                    else if (type == "send_privacy_config_settings")
                    {
                        // capMode is always 1. Only the latency comes from saved preferences.
                        int capMode = 1;
                        int latency = BrinoRio.Services.AglrStreamingService.Instance.Preferences.AglrTrueWgcLatency;
                        var postMsg = new
                        {
                            type = "privacy_config",
                            capMode = capMode,
                            latency = latency
                        };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(postMsg));
                    }
                    else if (type == "configure_privacy_settings")
                    {
                        // Only an integer latency is stored and saved. TryGetInt32 returns false
                        // for a number like 2.5 and throws for a non-number value, which the outer
                        // catch swallows.
                        if (doc.RootElement.TryGetProperty("latency", out var latElem) && latElem.TryGetInt32(out int req_latency))
                        {
                            BrinoRio.Services.AglrStreamingService.Instance.Preferences.AglrTrueWgcLatency = req_latency;
                            BrinoRio.Services.AglrStreamingService.Instance.Save();
                        }
                    }
                    else if (type == "fetch_analytics")
                    {
                        // First loads the history summary, then tries to read the device id with a
                        // 3 s timeout. A failure in the device lookup only leaves the id empty,
                        // and the reply is still sent. A failure in the summary skips the reply
                        // entirely.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // 1. Busca histórico completo real do telemetry-api (Reutilizando 1 engine permanente)
                                var summary = await GameHistoryManager.Instance.UpdateAggressivelyAsync();

                                // 2. Busca metas reais do device persistido
                                string deviceId = "";
                                try
                                {
                                    using (var client = new HttpClient())
                                    {
                                        client.Timeout = TimeSpan.FromSeconds(3);
                                        var goalsResp = await client.GetStringAsync("https://stats-api.example/api/v1/device/goals");
                                        var gdoc = JsonDocument.Parse(goalsResp);
                                        if (gdoc.RootElement.TryGetProperty("device_id", out var devIdElem))
                                        {
                                            deviceId = devIdElem.GetString() ?? "";
                                        }
                                    }
                                }
                                catch { }

                                var resp = new
                                {
                                    type = "fetch_analytics_update",
                                    summary = summary,
                                    current_device_id = deviceId
                                };

                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(resp));
                                    }
                                    catch { }
                                });
                            }
                            catch { }
                        });
                    }
                    else if (type == "fetch_rivals")
                    {
                        // The two requests run one after the other. If either throws, the outer
                        // catch swallows it and no fetch_rivals_update is posted.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var season = await BrinoRio.Services.TelemetryApiService.Instance.GetRivalsCurrentSeasonAsync();
                                var hof = await BrinoRio.Services.TelemetryApiService.Instance.GetRivalsHofAsync();

                                var resp = new
                                {
                                    type = "fetch_rivals_update",
                                    season = season,
                                    hof = hof
                                };

                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(resp));
                                    }
                                    catch { }
                                });
                            }
                            catch { }
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        private static bool IsOpenableLinkScheme(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp ||
                    uri.Scheme == Uri.UriSchemeHttps ||
                    uri.Scheme.Equals("ms-windows-store", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries the in-app rate-and-review dialog first. In a desktop app, StoreContext has to be
        /// tied to the window handle through InitializeWithWindow before it can show UI. Succeeded
        /// and CanceledByUser both count as handled. Any other status, or an exception, falls back
        /// to opening the Store review page through the shell. Fallback failures are swallowed.
        /// </summary>
        private async Task HandleNativeStoreRateAndReviewAsync()
        {
            bool handled = false;
            try
            {
                var storeContext = StoreContext.GetDefault();
                WinRT.Interop.InitializeWithWindow.Initialize(storeContext, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                var result = await storeContext.RequestRateAndReviewAppAsync();
                if (result.Status == StoreRateAndReviewStatus.Succeeded || result.Status == StoreRateAndReviewStatus.CanceledByUser)
                {
                    handled = true;
                }
            }
            catch (Exception) { }

            if (!handled)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID") { UseShellExecute = true });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Records the rating only when the dialog reports Succeeded. A cancel or error status does
        /// nothing. Only an exception leads to the in-app rate-us toast instead.
        /// </summary>
        private async Task RequestRateUsReviewAsync()
        {
            try
            {
                var storeContext = StoreContext.GetDefault();
                WinRT.Interop.InitializeWithWindow.Initialize(storeContext, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                var result = await storeContext.RequestRateAndReviewAppAsync();
                if (result != null && result.Status == StoreRateAndReviewStatus.Succeeded)
                {
                    RateUsService.Instance.SetRatedStore();
                }
            }
            catch (Exception)
            {
                ShowRateUsToast();
            }
        }

        /// <summary>
        /// Runs the purchase on the thread pool and posts msstore_purchase_result with success,
        /// message and owned. Callers discard the returned task, so if PurchaseProductAsync throws,
        /// the page gets no result message.
        /// </summary>
        private Task HandleMicrosoftStorePurchaseAsync(string prodId)
        {
            return Task.Run(async () =>
            {
                var (success, message, owned) = await MicrosoftStoreManager.Instance.PurchaseProductAsync(prodId);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                            {
                                type = "msstore_purchase_result",
                                success = success,
                                message = message,
                                owned = owned
                            }));
                        }
                    }
                    catch { }
                });
            });
        }

        /// <summary>
        /// An interface must be up to count. It then qualifies if its description contains "NDIS"
        /// or "USB" in any letter case. Otherwise it qualifies if any unicast address starts with
        /// one of the two fixed prefixes. IPv6 addresses never match those prefixes.
        /// </summary>
        private static bool IsUsbTetheringInterface(System.Net.NetworkInformation.NetworkInterface ni)
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            {
                return false;
            }
            if (ni.Description.Contains("NDIS", StringComparison.OrdinalIgnoreCase) || ni.Description.Contains("USB", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return ni.GetIPProperties().UnicastAddresses.Any(u =>
                u.Address.ToString().StartsWith("192.168.42.") || u.Address.ToString().StartsWith("192.168.137."));
        }

        /// <summary>
        /// Polls the CPU temperature up to six times, 500 ms apart (about 3 s), and stops at the
        /// first positive reading. A null provider reads as 0 every time. Example: readings of 0
        /// then 48.5 stop the loop after about 1 s with status ALL_OK. With no reading, the driver
        /// installer's IsRebootRequired picks between the reboot-required and driver-failed
        /// statuses. The matching Portuguese detail text is then sent in the sensor health report.
        /// </summary>
        private static async Task ReportOneClickSensorActivationAsync(HardwareSensorProvider? hw)
        {
            double cpuTemp = 0;
            for (int i = 0; i < 6; i++)
            {
                await Task.Delay(500);
                cpuTemp = hw?.CpuTemp ?? 0;
                if (cpuTemp > 0)
                {
                    break;
                }
            }

            bool rebootRequired = BrinoRio.Core.Bootstrap.PawnIoInstaller.IsRebootRequired(cpuTemp > 0);
            string status = cpuTemp > 0 ? "ALL_OK" : rebootRequired ? "PAWNIO_REBOOT_REQUIRED" : "PAWNIO_DRIVER_FAILED";
            string detail = cpuTemp > 0
                ? "Leitura de FPS e Sensores ativada com sucesso."
                : rebootRequired
                    ? "Driver PawnIO instalado, aguardando reinicialização do Windows para ativação no kernel."
                    : "Ativação concluída, aguardando resposta do sensor térmico da CPU.";
            await FirebaseTelemetryManager.Instance.ReportSensorHealthAsync(true, cpuTemp > 0, true, true, status, detail, "Ativação em 1-Clique", null);
        }

        /// <summary>
        /// Maps the configured close action to behavior. "always_ask" shows a toast offering the
        /// two choices. "minimize_tray" hides to the tray with a tip. "exit" quits through the
        /// explicit-exit path. Anything else, including "minimize_bar" or an unknown value,
        /// minimizes the window. The Closing handler calls this only for the tray, bar and exit
        /// actions.
        /// </summary>
        private void ApplyCloseButtonAction()
        {
            string action = LauncherManager.GameCloseAction;
            switch (action)
            {
                case "always_ask":
                    ShowToast(
                        LocalizationService.Instance.GetTranslation("tray_close_behavior_title", "Behavior on X Close"),
                        LocalizationService.Instance.GetTranslation("tray_close_behavior_choose", "What should happen when you close the window via the X button?"),
                        null, "1", false,
                        new[] { 
                            LocalizationService.Instance.GetTranslation("tray_background", "Run in background"), 
                            LocalizationService.Instance.GetTranslation("tray_exit", "Exit application") 
                        }
                    );
                    break;
                case "minimize_tray":
                    SystemTray.HideMainWindow();
                    ShowTrayBalloonTip(); // Mantendo o aviso
                    break;
                case "exit":
                    isExplicitExit = true;
                    Application.Current.Shutdown();
                    break;
                default: // minimize_bar
                    this.WindowState = WindowState.Minimized;
                    break;
            }
        }

        /// <summary>
        /// Set just before a deliberate shutdown, by the tray exit item or the "exit" close action.
        /// When true, Closing skips the close-to-tray logic and cleans up instead.
        /// </summary>
        private bool isExplicitExit = false;

        /// <summary>
        /// Order matters here. The config is loaded before LocalizationService.Initialize, because
        /// localization needs the language. The Closing handler is attached before anything can
        /// close the window. WebView2 initialization is started without awaiting, so page messages
        /// only arrive after it completes. The tray is created before the relay events that rebuild
        /// its menu are attached.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            this.Title = "BrinoRio";
            try {
                // EnsureHandle creates the native window handle before the window is shown, so
                // HideTaskbarProc has a handle to work on. Any failure is swallowed and
                // construction continues.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                var hide_taskbar = 0;
                HideTaskbarProc(hwnd, hide_taskbar);
            } catch {}

            LoadConfig();

            // Covers the missing-file and error paths of LoadConfig, where Language is still null.
            if (string.IsNullOrWhiteSpace(config.Language))
            {
                config.Language = DetectSystemLanguage();
            }
            LocalizationService.Instance.Initialize(config.Language ?? "pt");
            try { BrinoRio.Services.PlanetKernelManager.Instance.MigrateLegacyBackups(); } catch { }

            // Elapsed fires on a thread-pool thread because SynchronizingObject is null, so
            // UpdateUsageTime is marshalled to the UI thread with Dispatcher.Invoke before it
            // touches the window.
            _usageTimer.Elapsed += (s, e) => this.Dispatcher.Invoke(UpdateUsageTime);
            this._usageTimer.SynchronizingObject = null;
            _usageTimer.Start();

            // Handles every close attempt. On an explicit exit, it stops pipe telemetry, deletes
            // instance_state.txt next to the executable, and lets the close proceed. Otherwise the
            // tray, bar and exit actions cancel the close and apply ApplyCloseButtonAction. For
            // "exit", that calls Shutdown, which raises Closing again with the flag set, so the
            // cleanup still runs. Any other action falls back to the showTrayIcon flag in
            // flags.json.
            this.Closing += (s, e) =>
            {
                if (isExplicitExit)
                {
                    Services.PipeTelemetryProvider.Instance.Stop();
                    try
                    {
                        string instanceStateFile = System.IO.Path.Combine(AppContext.BaseDirectory, "instance_state.txt");
                        if (System.IO.File.Exists(instanceStateFile)) System.IO.File.Delete(instanceStateFile);
                    }
                    catch { }
                    return;
                }

                try
                {
                    var flagsPath = System.IO.Path.Combine(BrinoRio.LauncherManager.ProgramDataPath, "flags.json");
                    bool shouldClose = false;
                    string closeAction = LauncherManager.GameCloseAction;

                    if (closeAction == "minimize_tray" || closeAction == "minimize_bar" || closeAction == "exit")
                    {
                        e.Cancel = true;
                        ApplyCloseButtonAction();
                        return;
                    }

                        // Hides to the tray only when flags.json exists and its showTrayIcon is
                        // true. A false value, a missing key or a missing file all shut the
                        // application down.
                        if (System.IO.File.Exists(flagsPath))
                        {
                            string jsonContent = System.IO.File.ReadAllText(flagsPath);
                            using var doc = JsonDocument.Parse(jsonContent);
                            if (doc.RootElement.TryGetProperty("showTrayIcon", out var trayElem))
                            {
                                // A non-boolean showTrayIcon makes GetBoolean throw. The catch
                                // below then shuts the application down instead of hiding it.
                                bool showTrayIcon = trayElem.GetBoolean();
                                if (showTrayIcon)
                                {
                                    shouldClose = false;
                                    e.Cancel = true;
                                    SystemTray.HideMainWindow();
                                    ShowTrayBalloonTip();
                                }
                                else
                                {
                                    shouldClose = true;
                                }
                            }
                            else
                            {
                                shouldClose = true;
                            }
                        }
                        else
                        {
                            shouldClose = true;
                        }

                        if (shouldClose)
                        {
                            e.Cancel = false;
                            // Shutdown is called rather than simply letting the window close, so
                            // the whole application exits even though the tray icon or other
                            // windows would keep it alive.
                            Application.Current.Shutdown();
                        }
                }
                catch
                {
                    // Any error while deciding, such as an unreadable flags file, ends in a full
                    // shutdown rather than leaving a cancelled, still-visible window.
                    e.Cancel = false;
                    Application.Current.Shutdown();
                }
            };

            _ = InitializeWebView2Async();
            SystemTray.Initialize(LauncherManager.GameExe, LauncherManager.ScreenshotsPath, System.IO.Path.Combine(LauncherManager.ScriptsPath, "run_vga.ps1"));
            _telemetryRelayManager.OnConnectionStateChanged += isConnected => {
                SystemTray.BuildContextMenu();
            };
            // The rate-limit event is marshalled to the UI thread before the balloon is shown. The
            // Portuguese fallback text is used when no translation exists for the key.
            _telemetryRelayManager.OnRateLimitReached += () => {
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        string title = Services.LocalizationService.Instance.GetTranslation("toast_telemetry_rate_limit_title", "Limite de telemetria alcançado");
                        string msg = Services.LocalizationService.Instance.GetTranslation("toast_telemetry_rate_limit_msg", "O limite de consultas do Cloudflare Telemetry foi atingido no dia. Aguarde até amanhã ou contate o administrador.");
                        SystemTray.ShowBalloonTip("BrinoRio", title + " " + msg, System.Windows.Forms.ToolTipIcon.Warning);
                    });
                }
                catch { }
            };
            _telemetryRelayManager.StartManagerAsync();
            EnsureImageRenderingTimer();
        }

        /// <summary>
        /// Matches the lower-cased culture name by prefix. Any other culture, including the
        /// invariant culture with an empty name, gives "en". Examples: "pt-BR" gives "pt" and
        /// "it-IT" gives "en".
        /// </summary>
        private static string DetectSystemLanguage()
        {
            string systemLang = System.Globalization.CultureInfo.CurrentCulture.Name.ToLowerInvariant();
            return systemLang switch
            {
                var s when s.StartsWith("pt") => "pt",
                var s when s.StartsWith("es") => "es",
                var s when s.StartsWith("fr") => "fr",
                var s when s.StartsWith("pl") => "pl",
                var s when s.StartsWith("ru") => "ru",
                var s when s.StartsWith("de") => "de",
                _ => "en"
            };
        }

        /// <summary>
        /// Shows the tray tip only on the first minimize of the session. hasShownMinimizeTip stays
        /// true afterwards, so later minimizes are silent. The base call still runs in every case.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized && !hasShownMinimizeTip)
            {
                hasShownMinimizeTip = true;
                ShowTrayBalloonTip();
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Tray errors are swallowed, so a failed balloon never breaks the caller's flow, for
        /// example inside the Closing handler.
        /// </summary>
        public void ShowTrayToast(string title, string message, System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info)
        {
            try
            {
                SystemTray.ShowBalloonTip(title, message, icon);
            }
            catch
            {
            }
        }

        public void ShowTrayBalloonTip()
        {
            ShowTrayToast("BrinoRio", LocalizationService.Instance.GetTranslation("tray_still_running", "BrinoRio is still running in the background."), System.Windows.Forms.ToolTipIcon.Info);
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // VerifySequence is evaluated first, so it receives every key press, not just Right
            // Shift. The shortcut then also requires Right Shift with the Shift modifier set,
            // which pressing Right Shift itself provides. Handled stops the key from reaching the
            // page.
            if (DebugControlManager.Instance.VerifySequence(e.Key) && e.Key == Key.RightShift && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                OpenStatsWindow();
                e.Handled = true;
                return;
            }
            // Ctrl+F8 opens the stats window. HasFlag also accepts extra modifiers, so
            // Ctrl+Shift+F8 works too.
            if (e.Key == System.Windows.Input.Key.F8 && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                OpenStatsWindow();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
