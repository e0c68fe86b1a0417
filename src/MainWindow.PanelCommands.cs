/*
 * Receives string commands posted by the hosted WebView2 page and carries each one out against the
 * app's singleton managers, its config and the WebSocket broadcaster. A command is a name followed
 * by an argument after ':' or '|'. A chain of prefix checks handles the first group of commands;
 * after that, the message is split once at the first '|' and the remaining commands are matched by
 * exact name or by prefix. Most branches persist with SaveConfig, broadcast to connected clients
 * through RawWebSocketManager, and end with SendStateToWeb so the page redraws. Slow work runs on
 * Task.Run, and results return to the page through the dispatcher because CoreWebView2 must be
 * used on the UI thread.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media.Effects;
using BrinoRio.Core.Analytics;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.Win32;
using System.Diagnostics;
using BrinoRio.Native;
using System.ServiceProcess;
using System.Threading;
using System.Net.WebSockets;
using System.Text;
using System.Management;
using System.Net.Http;
using Makaretu.Dns;
using System.Net.Sockets;
using System.Linq;
using System.Net.NetworkInformation;
using BrinoRio.Services;
using BrinoRio.Core.Providers;
using BrinoRio.Core.Models;
using BrinoRio.Core.Services;
using BrinoRio.Core.Transport;
using Services = BrinoRio.Core.Services;
using Diagnostics = BrinoRio.Core.Diagnostics;
using Analytics = BrinoRio.Core.Analytics;
using Transport = BrinoRio.Core.Transport;
using Providers = BrinoRio.Core.Providers;
using Models = BrinoRio.Core.Models;
using System.Security.Cryptography;
using Microsoft.Toolkit.Uwp.Notifications;
using H.NotifyIcon.Core;

namespace BrinoRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The handler is async void, so no caller observes its exceptions, and several branches
        /// wrap their work in try/catch that logs to the console. Branch order matters because the
        /// first matching prefix handles the message and returns. A new command whose name starts
        /// with an existing prefix must therefore be placed before that prefix's branch.
        /// </summary>
        private async void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string message;
            // TryGetWebMessageAsString throws when the page posted a non-string value, such as a
            // JSON object. Such messages are dropped here, as are empty strings.
            try { message = args.TryGetWebMessageAsString(); } catch { return; }
            if (string.IsNullOrEmpty(message)) return;

            // This check accepts the bare name, which disconnects with a null fingerprint, or the
            // name with an argument after ':' or '|'. Unlike most later prefixes, all three forms
            // are matched ignoring case.
            if (message.Equals("DisconnectDevice", StringComparison.OrdinalIgnoreCase) || message.StartsWith("DisconnectDevice:", StringComparison.OrdinalIgnoreCase) || message.StartsWith("DisconnectDevice|", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // When the service provider is unset or the manager is not registered, the ?.
                    // yields null and the command does nothing.
                    var rawWebSocketManager = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                    if (rawWebSocketManager != null)
                    {
                        string? fingerprint = null;
                        if (message.Contains(":") || message.Contains("|"))
                        {
                            // The name contains neither ':' nor '|', so IndexOfAny finds the
                            // separator right after it. For example, "DisconnectDevice|AB:CD"
                            // yields the fingerprint "AB:CD", and colons inside the argument are
                            // kept.
                            int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                            fingerprint = message.Substring(sepIdx + 1).Trim();
                        }
                        // ConfigureAwait(false) is enough here because after the await the handler
                        // only returns and touches no UI.
                        await rawWebSocketManager.DisconnectDeviceAsync(fingerprint).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MainWindow] Erro ao processar DisconnectDevice: {ex.Message}");
                }
                return;
            }

            // These prefixes use the default StartsWith, which is case-sensitive. Everything after
            // the first separator is the JSON body, so in "SaveOverlayConfig:{"a":1}" the split
            // happens at the colon after the name, not the one inside the JSON.
            if (message.StartsWith("SaveOverlayConfig:") || message.StartsWith("SaveOverlayConfig|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string json = message.Substring(sepIdx + 1).Trim();
                try
                {
                    // Case-insensitive property matching lets camelCase JSON from the page bind to
                    // the model. A literal "null" body is skipped, and malformed JSON throws and
                    // is only logged.
                    var parsedConfig = JsonSerializer.Deserialize<OverlayConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (parsedConfig != null)
                    {
                        BrinoRio.Services.OverlayManager.Instance.SaveConfig(parsedConfig);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MainWindow] Erro ao salvar OverlayConfig: {ex.Message}");
                }
                return;
            }

            if (message.StartsWith("ResetOverlayConfig:") || message.StartsWith("ResetOverlayConfig|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string presetName = message.Substring(sepIdx + 1).Trim();
                // An empty argument, as in "ResetOverlayConfig:", resets to the Cyberpunk preset.
                if (string.IsNullOrEmpty(presetName)) presetName = "Cyberpunk";
                BrinoRio.Services.OverlayManager.Instance.Reset(presetName);
                // The config now in effect is posted back so the page's editor shows the values
                // the reset produced.
                this.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "overlay_config_data", data = BrinoRio.Services.OverlayManager.Instance.Config }));
                return;
            }

            if (message.StartsWith("PreviewOverlay:") || message.StartsWith("PreviewOverlay|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                // Only "true", in any case, turns preview on. "false", "1" or an empty argument
                // all turn it off.
                bool isPreview = string.Equals(message.Substring(sepIdx + 1).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                BrinoRio.Services.OverlayManager.Instance.Preview(isPreview);
                return;
            }

            if (message.StartsWith("test_purchase_celebration:") || message.StartsWith("test_purchase_celebration|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string skuType = message.Substring(sepIdx + 1).Trim();
                // The SKU text is passed on as sent and may be empty.
                this.ShowPurchaseCelebrationToast(skuType);
                return;
            }

            if (message.StartsWith("ApplyEntitlementToken:") || message.StartsWith("ApplyEntitlementToken|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string token = message.Substring(sepIdx + 1).Trim();
                // Everything below runs only for a token that validates: a celebration toast, a
                // PRO status broadcast, and a state refresh. An invalid token returns without any
                // reply to the page.
                if (BrinoRio.Services.LicenseManager.Instance.ValidateAndApplyEntitlement(token))
                {
                    this.ShowPurchaseCelebrationToast("dranedex_pro");
                    var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                    if (rwm != null)
                    {
                        // BroadcastAsync is not awaited, so the broadcast proceeds while the
                        // handler moves on to SendStateToWeb.
                        rwm.BroadcastAsync(new { type = "license_status", tier = "PRO", isPro = true, activeSubscriptions = new[] { "ALL", "sensor_panel_themes", "ascii_themes", "sentinel" } });
                    }
                    this.SendStateToWeb();
                }
                return;
            }

            // The bare name is compared case-sensitively. The check runs on the thread pool and
            // this branch neither awaits nor reports its outcome.
            if (message == "CheckPixEntitlementNow" || message.StartsWith("CheckPixEntitlementNow:") || message.StartsWith("CheckPixEntitlementNow|"))
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await BrinoRio.Services.LicenseManager.Instance.CheckPendingPixEntitlementAsync();
                });
                return;
            }

            
            if (message == "msstore_purchase" || message.StartsWith("msstore_purchase:", StringComparison.OrdinalIgnoreCase) || message.StartsWith("msstore_purchase|", StringComparison.OrdinalIgnoreCase))
            {
                // self is captured so the dispatcher callback that runs after the purchase posts
                // to this window.
                MainWindow self = this;
                // This built-in default product id is used when no argument follows the name or
                // the argument is only whitespace.
                string prodId = "dranedex_pro";
                if (message.Contains(":") || message.Contains("|"))
                {
                    int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                    string parsed = message.Substring(sepIdx + 1).Trim();
                    if (!string.IsNullOrWhiteSpace(parsed))
                    {
                        prodId = parsed;
                    }
                }
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // The purchase is awaited on the thread pool, so the message handler returns
                    // immediately.
                    var (ok, msg, usedWsl) = await BrinoRio.Services.MicrosoftStoreManager.Instance.PurchaseProductAsync(prodId);
                    var res = (ok, msg, usedWsl);
                    // Invoke marshals back to the UI thread for CoreWebView2. The null checks
                    // cover a WebView disposed, for example by LiteMode, while the purchase was
                    // running, and any posting error is swallowed.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (self.webView != null && self.webView.CoreWebView2 != null)
                            {
                                self.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "msstore_purchase_result", ok = res.ok, msg = res.msg, usedWsl = res.usedWsl }));
                            }
                        }
                        catch { }
                    });
                });
                return;
            }

            // This branch accepts the bare name or a ':' suffix, and the argument is ignored. A
            // '|' form does not match here and falls through to the exact-name switch, where no
            // case handles it.
            if (message == "msstore_check_license" || message.StartsWith("msstore_check_license:", StringComparison.OrdinalIgnoreCase))
            {
                MainWindow self = this;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    bool hasLicense = await BrinoRio.Services.MicrosoftStoreManager.Instance.CheckStoreLicenseAsync();
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (self.webView != null && self.webView.CoreWebView2 != null)
                            {
                                self.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "msstore_license_checked", hasLicense = hasLicense }));
                            }
                        }
                        catch { }
                    });
                });
                return;
            }

            if (message.StartsWith("RequestPixOtp:") || message.StartsWith("RequestPixOtp|"))
            {
                MainWindow self = this;
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                // The email is whatever follows the separator, trimmed and otherwise unchecked
                // here. The reply echoes the email that LicenseManager returns.
                string email = message.Substring(sepIdx + 1).Trim();
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    (bool ok, string msg, string email) res = await BrinoRio.Services.LicenseManager.Instance.RequestPixOtpAsync(email);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (self.webView != null && self.webView.CoreWebView2 != null)
                            {
                                self.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "pix_otp_requested", ok = res.ok, msg = res.msg, email = res.email }));
                            }
                        }
                        catch { }
                    });
                });
                return;
            }

            if (message.StartsWith("VerifyPixOtp:") || message.StartsWith("VerifyPixOtp|"))
            {
                MainWindow self = this;
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string[] parts = message.Substring(sepIdx + 1).Trim().Split(new[] { '|', ':' }, 2);
                string email = parts.Length > 0 ? parts[0].Trim() : "";
                string code = parts.Length > 1 ? parts[1].Trim() : "";
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    (bool ok, string msg) res = await BrinoRio.Services.LicenseManager.Instance.VerifyPixOtpAsync(email, code);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (self.webView != null && self.webView.CoreWebView2 != null)
                            {
                                self.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "pix_otp_verified", ok = res.ok, msg = res.msg }));
                            }
                        }
                        catch { }
                    });
                });
                return;
            }

            if (message.StartsWith("UpdateSentinelSettings:") || message.StartsWith("UpdateSentinelSettings|"))
            {
                int sepIdx = message.IndexOfAny(new[] { ':', '|' });
                string json = message.Substring(sepIdx + 1).Trim();
                try
                {
                    // The fallback values below must read the previous settings, so the stored
                    // settings are created on first use. On a first save, out-of-range fields
                    // therefore fall back to a fresh SentinelConfig's defaults.
                    var parsedConfig = JsonSerializer.Deserialize<SentinelConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (parsedConfig != null)
                    {
                        if (this.config.SentinelSettings == null)
                        {
                            this.config.SentinelSettings = new SentinelConfig();
                        }

                        // Validate limits
                        if (parsedConfig.CpuTempMax < 30 || parsedConfig.CpuTempMax > 115) parsedConfig.CpuTempMax = this.config.SentinelSettings.CpuTempMax;
                        // Each checked field, including the CPU temperature above, must lie within
                        // inclusive bounds. An out-of-range value is not clamped; it reverts to
                        // the previously saved value. For example, GpuTempMax 20 keeps the stored
                        // limit, while 115 is accepted. Fields without a check here are taken as
                        // sent.
                        if (parsedConfig.GpuTempMax < 30 || parsedConfig.GpuTempMax > 115) parsedConfig.GpuTempMax = this.config.SentinelSettings.GpuTempMax;
                        if (parsedConfig.FpsLowMin < 1 || parsedConfig.FpsLowMin > 300) parsedConfig.FpsLowMin = this.config.SentinelSettings.FpsLowMin;
                        if (parsedConfig.GpuHotspotMax < 30 || parsedConfig.GpuHotspotMax > 130) parsedConfig.GpuHotspotMax = this.config.SentinelSettings.GpuHotspotMax;
                        if (parsedConfig.VramUsageMax < 10 || parsedConfig.VramUsageMax > 100) parsedConfig.VramUsageMax = this.config.SentinelSettings.VramUsageMax;
                        if (parsedConfig.RamUsageMax < 10 || parsedConfig.RamUsageMax > 100) parsedConfig.RamUsageMax = this.config.SentinelSettings.RamUsageMax;
                        if (parsedConfig.FrameTimeMax < 1 || parsedConfig.FrameTimeMax > 100) parsedConfig.FrameTimeMax = this.config.SentinelSettings.FrameTimeMax;
                        if (parsedConfig.CpuPowerMax < 10 || parsedConfig.CpuPowerMax > 500) parsedConfig.CpuPowerMax = this.config.SentinelSettings.CpuPowerMax;
                        if (parsedConfig.GpuPowerMax < 10 || parsedConfig.GpuPowerMax > 600) parsedConfig.GpuPowerMax = this.config.SentinelSettings.GpuPowerMax;

                        // Advanced alerts are always enabled
                        parsedConfig.AdvancedAlertsEnabled = true;

                        // The whole object is replaced. Any field the page omitted takes its
                        // deserialization default rather than its old value.
                        this.config.SentinelSettings = parsedConfig;
                        this.SaveConfig();

                        var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                        if (rwm != null)
                        {
                            var sync = new { type = "sentinelSettingsSync", data = this.config.SentinelSettings };
                            rwm.BroadcastAsync(sync);
                        }
                        // The page's copy is serialized with camelCase names. SendStateToWeb then
                        // refreshes the rest of the page state.
                        this.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "sentinelSettingsSync", data = this.config.SentinelSettings }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
                        this.SendStateToWeb();
                    }
                }
                catch (Exception ex)
                {
                    // A malformed body is logged and the stored settings stay unchanged.
                    Console.WriteLine($"[MainWindow] Erro ao deserializar UpdateSentinelSettings: {ex.Message}");
                }
                return;
            }

            // Only the first '|' splits the message, so parts_cmd has at most two entries. For
            // example, "update_alias|Game.exe|My Game" gives cmd "update_alias" and the argument
            // "Game.exe|My Game", which the branch splits again. Commands such as
            // "remote_set_language:pt" contain no '|', so cmd is the whole message.
            int sep = message.IndexOf('|');
            string[] parts_cmd = sep >= 0 ? new[] { message.Substring(0, sep), message.Substring(sep + 1) } : new[] { message };
            string cmd = parts_cmd[0];

            if (cmd == "SaveCustomUserTheme" && parts_cmd.Length > 1)
            {
                var license = BrinoRio.Services.LicenseManager.Instance;
                // A null LicenseManager instance counts as not PRO. Saving is allowed for PRO
                // users or when the named SKU is unlocked remotely; otherwise the request is
                // logged and dropped.
                if (license?.IsPro != true && !(license?.RemoteFreeSkus.Contains("dranedex_theme_editor") ?? false))
                {
                    System.Console.WriteLine("[MainWindow] SaveCustomUserTheme bloqueado: requer PRO ou dranedex_theme_editor liberado remotamente.");
                    return;
                }
                try
                {
                    string inputPayload = parts_cmd[1];
                    // With a further '|', the text before it is the target, lower-cased. For
                    // example, "mobile|{...}" targets mobile only. Without one, the whole payload
                    // is the theme JSON and the target stays "all".
                    int targetSep = inputPayload.IndexOf('|');
                    string contextTarget = "all";
                    string themeJson = inputPayload;

                    if (targetSep >= 0)
                    {
                        contextTarget = inputPayload.Substring(0, targetSep).Trim().ToLowerInvariant();
                        themeJson = inputPayload.Substring(targetSep + 1).Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(themeJson))
                    {
                        // The background image is processed first. The JSON it returns, not the
                        // one the page sent, is what gets stored, applied and broadcast.
                        themeJson = ProcessAndPersistThemeBackgroundImage(themeJson);

                        UpsertCustomThemeInConfig(themeJson);
                        using var outDoc = System.Text.Json.JsonDocument.Parse(themeJson);
                        var root = outDoc.RootElement;
                        // The theme id comes from a string "id" property. A missing or non-string
                        // id falls back to "custom_user_theme".
                        string themeId = root.TryGetProperty("id", out var idProp) && idProp.ValueKind == System.Text.Json.JsonValueKind.String
                            ? (idProp.GetString() ?? "custom_user_theme")
                            : "custom_user_theme";

                        // A target of "all" sets all three flags, and "web" sets only doWeb. Any
                        // other target sets none: the theme is still upserted, saved and broadcast
                        // with every flag false, but nothing becomes active.
                        bool doMobile = (contextTarget == "mobile" || contextTarget == "all");
                        bool doWeb = (contextTarget == "web" || contextTarget == "all");
                        bool doWallpaper = (contextTarget == "wallpaper" || contextTarget == "all");

                        if (doMobile || doWeb || doWallpaper)
                        {
                            config.ActiveCustomThemeJson = themeJson;
                        }
                        if (doMobile) config.ActiveTheme = themeId;
                        // The web theme always points at the fixed custom key, while the mobile
                        // theme records the theme's own id.
                        if (doWeb) config.ActiveWebTheme = "custom_user_theme";
                        
                        SaveConfig();

                        var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                        if (rwm != null)
                        {
                            // The element is cloned because outDoc is disposed when this block
                            // ends, while the unawaited broadcast may serialize the theme later.
                            rwm.BroadcastAsync(new { type = "ACTIVE_USER_THEME", theme = root.Clone(), forMobile = doMobile, forWeb = doWeb, forWallpaper = doWallpaper });
                        }

                        if (doWallpaper)
                        {
                            WallpaperManager.Instance.SetTheme("custom_user_theme");
                            WallpaperManager.Instance.ApplyCustomTheme(themeJson);
                        }
                        else
                        {
                            // When the wallpaper was not targeted, it is refreshed only if it
                            // already shows the custom theme and this save made the JSON active.
                            // For example, target "web" while the wallpaper shows the custom theme
                            // also updates the wallpaper.
                            if (WallpaperManager.Instance.ActiveTheme == "custom_user_theme" && config.ActiveCustomThemeJson == themeJson)
                            {
                                WallpaperManager.Instance.ApplyCustomTheme(themeJson);
                            }
                        }

                        SendStateToWeb();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[MainWindow] Erro em SaveCustomUserTheme: {ex.Message}");
                }
                return;
            }

            if (cmd == "DeleteCustomUserTheme" && parts_cmd.Length > 1)
            {
                try
                {
                    // A blank id is ignored. Otherwise the theme is removed from config, saved,
                    // and the deletion is broadcast so clients drop it too.
                    string themeIdToDelete = parts_cmd[1].Trim();
                    if (!string.IsNullOrWhiteSpace(themeIdToDelete))
                    {
                        DeleteCustomThemeFromConfig(themeIdToDelete);
                        SaveConfig();

                        var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                        if (rwm != null)
                        {
                            rwm.BroadcastAsync(new { type = "DELETE_USER_THEME", id = themeIdToDelete });
                        }
                        SendStateToWeb();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[MainWindow] Erro em DeleteCustomUserTheme: {ex.Message}");
                }
                return;
            }

            // These commands carry their argument after ':' inside cmd and are handled in two
            // passes. The first pass changes local config; the second broadcasts to clients,
            // ending with a generic remote_command message.
            if (cmd.StartsWith("remote_", StringComparison.OrdinalIgnoreCase) || cmd.StartsWith("web_", StringComparison.OrdinalIgnoreCase))
            {
                if (cmd.StartsWith("remote_set_language:", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "remote_set_language:pt-BR" gives "pt-BR". An empty language
                    // skips this block and falls through to the generic broadcast below.
                    string? lang = cmd.Substring("remote_set_language:".Length)?.Trim();
                    if (!string.IsNullOrEmpty(lang))
                    {
                        // A language equal to the current one, ignoring case, returns before any
                        // change or broadcast.
                        if (this.config != null && this.config.Language != null && this.config.Language.Equals(lang, StringComparison.OrdinalIgnoreCase)) return;

                        BrinoRio.Services.OverlayManager.Instance.SetLanguage(lang);
                        if (this.config != null)
                        {
                            this.config.Language = lang;
                            SaveConfig();
                        }
                        UpdateTrayMenuLanguage(lang);
                        try
                        {
                            var rwmLang = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                            if (rwmLang != null)
                            {
                                rwmLang.BroadcastAsync(new { type = "language_changed", language = lang });
                                rwmLang.BroadcastAsync(new { type = "remote_command", command = cmd });
                            }
                        }
                        catch { }
                        // Returning here keeps the generic remote_command broadcast below from
                        // going out a second time.
                        return;
                    }
                }

                if (cmd.StartsWith("remote_apply_studio_theme:", StringComparison.OrdinalIgnoreCase))
                {
                    string themeId = cmd.Substring("remote_apply_studio_theme:".Length).Trim();
                    if (!string.IsNullOrEmpty(themeId))
                    {
                        if (this.config != null)
                        {
                            config.ActiveTheme = themeId;
                            SaveConfig();
                        }
                        SendStateToWeb();
                        // Telemetry is reported only for the remote theme, not for the web variant
                        // below.
                        BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportActiveTheme(themeId, null, 1);
                    }
                }
                else if (cmd.StartsWith("web_apply_studio_theme:", StringComparison.OrdinalIgnoreCase))
                {
                    string themeId = cmd.Substring("web_apply_studio_theme:".Length).Trim();
                    if (!string.IsNullOrEmpty(themeId))
                    {
                        if (this.config != null)
                        {
                            config.ActiveWebTheme = themeId;
                            SaveConfig();
                        }
                        SendStateToWeb();
                    }
                }
                else if (cmd.StartsWith("web_set_palette:", StringComparison.OrdinalIgnoreCase) || cmd.StartsWith("remote_set_web_palette:", StringComparison.OrdinalIgnoreCase))
                {
                    // Both palette prefixes end in ':', so the palette is everything after the
                    // first colon.
                    string palette = cmd.Substring(cmd.IndexOf(':') + 1).Trim();
                    if (!string.IsNullOrEmpty(palette))
                    {
                        if (this.config != null)
                        {
                            config.ActiveWebPalette = palette;
                            SaveConfig();
                        }
                        SendStateToWeb();
                    }
                }
                else if (cmd.StartsWith("remote_apply_studio_preset:", StringComparison.OrdinalIgnoreCase))
                {
                    string preset = cmd.Substring("remote_apply_studio_preset:".Length).Trim();
                    var license = BrinoRio.Services.LicenseManager.Instance;
                    // Without PRO or the remotely unlocked SKU, only the two preset names listed
                    // in the condition are allowed. Any other preset is dropped before config
                    // changes or broadcasts.
                    if (license?.IsPro != true && !(license?.RemoteFreeSkus.Contains("dranedex_theme_editor") ?? false) &&
                        !string.Equals(preset, "default", StringComparison.OrdinalIgnoreCase) && !string.Equals(preset, "dranedex", StringComparison.OrdinalIgnoreCase))
                    {
                        System.Console.WriteLine($"[MainWindow] Preset {preset} bloqueado: requer PRO ou dranedex_theme_editor liberado remotamente.");
                        return;
                    }
                    // Presets map to accent names. For example, "glacier" gives "electric_blue",
                    // both "blood_orange" and "neon_orange" give "blood_orange", and any unlisted
                    // preset gives "default".
                    string mobileAccent = preset switch
                    {
                        "nvidia_green" => "nvidia",
                        "razer_green" => "razer",
                        "neon_purple" => "synth_purple",
                        "blood_orange" => "blood_orange",
                        "solaris" => "cyber_yellow",
                        "glacier" => "electric_blue",
                        "cyber_sunset" => "sunset_pink",
                        "toxic" => "matrix_green",
                        "obsidian_red" => "crimson_red",
                        "neon_orange" => "blood_orange",
                        _ => "default"
                    };
                    if (this.config != null)
                    {
                        // The preset's accent is stored in the same field that web_set_palette
                        // writes.
                        config.ActiveWebPalette = mobileAccent;
                        SaveConfig();
                    }
                    SendStateToWeb();
                }

                // Second pass: when the manager is available, the command is also broadcast to
                // connected clients.
                var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                if (rwm != null)
                {
                    if (cmd.StartsWith("web_set_palette:", StringComparison.OrdinalIgnoreCase) || cmd.StartsWith("remote_set_web_palette:", StringComparison.OrdinalIgnoreCase))
                    {
                        string palette = cmd.Substring(cmd.IndexOf(':') + 1).Trim();
                        rwm.BroadcastAsync(new { type = "web_palette_changed", palette = palette });
                    }
                    else if (cmd.StartsWith("remote_apply_studio_preset:", StringComparison.OrdinalIgnoreCase))
                    {
                        string preset = cmd.Substring("remote_apply_studio_preset:".Length).Trim();
                        var license = BrinoRio.Services.LicenseManager.Instance;
                        // The same gate is repeated so that a blocked preset also returns before
                        // the generic remote_command broadcast.
                        if (license?.IsPro != true && !(license?.RemoteFreeSkus.Contains("dranedex_theme_editor") ?? false) &&
                            !string.Equals(preset, "default", StringComparison.OrdinalIgnoreCase) && !string.Equals(preset, "dranedex", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        string mobileAccent = preset switch
                        {
                            "nvidia_green" => "nvidia",
                            "razer_green" => "razer",
                            "neon_purple" => "synth_purple",
                            "blood_orange" => "blood_orange",
                            "solaris" => "cyber_yellow",
                            "glacier" => "electric_blue",
                            "cyber_sunset" => "sunset_pink",
                            "toxic" => "matrix_green",
                            "obsidian_red" => "crimson_red",
                            "neon_orange" => "blood_orange",
                            _ => "default"
                        };
                        rwm.BroadcastAsync(new { type = "web_palette_changed", palette = mobileAccent });
                    }
                    else if (cmd.StartsWith("web_apply_studio_theme:", StringComparison.OrdinalIgnoreCase))
                    {
                        string skinParam = cmd.Substring("web_apply_studio_theme:".Length).Trim();
                        rwm.BroadcastAsync(new { type = "web_theme_changed", theme = skinParam });

                        // A browser opens only if no browser client is connected, the last launch
                        // was at least 5 seconds ago, and a theme was given. For example, two
                        // theme commands 3 seconds apart with no client open the browser once.
                        bool isClientConnected = rwm.HasActiveBrowserClient();
                        bool isThrottled = (DateTime.UtcNow - _lastBrowserLaunchTime).TotalSeconds < 5.0;
                        if (!isClientConnected && !isThrottled && !string.IsNullOrEmpty(skinParam))
                        {
                            _lastBrowserLaunchTime = DateTime.UtcNow;
                            // The theme is URL-escaped, so "neon city" becomes "neon%20city" in
                            // the query.
                            string url = $"http://127.0.0.1:8000/sensor_panel.html?theme={Uri.EscapeDataString(skinParam)}";
                            try
                            {
                                // UseShellExecute hands the URL to the system's default browser. A
                                // launch failure is only logged.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[BrowserLaunch] Erro ao abrir navegador: {ex.Message}");
                            }
                        }
                    }
                    rwm.BroadcastAsync(new { type = "remote_command", command = cmd });
                }
                return;
            }

            if (cmd == "update_alias" && parts_cmd.Length > 1)
            {
                string payload = parts_cmd[1];
                // The payload must hold a second '|'. For example, "Game.exe|My Game" sets alias
                // "My Game" for "Game.exe". Without the second '|', the command is ignored.
                int sep_alias = payload.IndexOf('|');
                if (sep_alias >= 0)
                {
                    string originalName = payload.Substring(0, sep_alias).Trim();
                    string alias = payload.Substring(sep_alias + 1).Trim();
                    BrinoRio.Core.Services.GameAliasManager.Instance.SetAlias(originalName, alias);
                    var rwmAlias = ((App)System.Windows.Application.Current).ServiceProvider.GetService<RawWebSocketManager>();
                    if (rwmAlias != null)
                    {
                        rwmAlias.BroadcastAsync(new { type = "alias_updated", originalName = originalName, alias = alias });
                    }
                    SendStateToWeb();
                }
                return;
            }

            if (cmd == "delete_alias" && parts_cmd.Length > 1)
            {
                string originalName = parts_cmd[1].Trim();
                BrinoRio.Core.Services.GameAliasManager.Instance.RemoveAlias(originalName);
                var rwmAlias = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                if (rwmAlias != null)
                {
                    // A null alias in the broadcast tells clients that the alias was removed.
                    rwmAlias.BroadcastAsync(new { type = "alias_updated", originalName = originalName, alias = (string)null! });
                }
                SendStateToWeb();
                return;
            }

            if (cmd == "MarkAnnouncementSeen" && parts_cmd.Length > 1)
            {
                BrinoRio.Services.CloudManifestManager.Instance.MarkAnnouncementAsSeen(parts_cmd[1]);
                return;
            }

            if (cmd == "BannerClicked" && parts_cmd.Length > 1)
            {
                BrinoRio.Services.CloudManifestManager.Instance.TrackBannerClicked(parts_cmd[1]);
                return;
            }

            if (cmd == "OpenStoreLink" && parts_cmd.Length > 1)
            {
                // Only absolute http, https or ms-windows-store URIs are passed to the shell.
                // Anything else is ignored silently, as are launch errors.
                if (Uri.TryCreate(parts_cmd[1].Trim(), UriKind.Absolute, out var storeUri) &&
                    (storeUri.Scheme == Uri.UriSchemeHttps || storeUri.Scheme == Uri.UriSchemeHttp || storeUri.Scheme == "ms-windows-store"))
                {
                    try { System.Diagnostics.Process.Start(new ProcessStartInfo(storeUri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                }
                return;
            }

            if (cmd == "DeleteGameHistory" && parts_cmd.Length > 1)
            {
                string sessionId = parts_cmd[1].Trim();
                BrinoRio.Services.GameHistoryService.Instance.DeleteGameHistory(sessionId);
                // The summary is rebuilt after the deletion. ConfigureAwait(true) resumes on the
                // UI thread, which the post to CoreWebView2 needs.
                var summaryUpdatedDel = await BrinoRio.Services.GameHistoryService.Instance.GetSummaryAsync(this.config.EnableGameHistory, 30).ConfigureAwait(true);
                if (this.webView?.CoreWebView2 != null)
                {
                    this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "game_history_data", data = summaryUpdatedDel }));
                }
                return;
            }

            if (cmd == "DeleteSessionHistory" && parts_cmd.Length > 1)
            {
                string sessionId = parts_cmd[1].Trim();
                BrinoRio.Services.GameHistoryService.Instance.DeleteSession(sessionId);
                var summaryUpdated = await BrinoRio.Services.GameHistoryService.Instance.GetSummaryAsync(this.config.EnableGameHistory, 30).ConfigureAwait(true);
                if (this.webView?.CoreWebView2 != null)
                {
                    this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "game_history_data", data = summaryUpdated }));
                }
                return;
            }

            if (cmd == "RateUs")
            {
                // The action is the text after '|', matched case-sensitively. An unknown or
                // missing action does nothing. "Improvement" and "Bug" also record that support
                // feedback was sent, while "Happy" only sends an event.
                string action = parts_cmd.Length > 1 ? parts_cmd[1] : "";
                switch (action)
                {
                    case "Happy":
                        BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_happy");
                        break;
                    case "Improvement":
                        BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_improvement");
                        BrinoRio.Services.RateUsService.Instance.SetSentSupportFeedback();
                        break;
                    case "Bug":
                        BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_bug");
                        BrinoRio.Services.RateUsService.Instance.SetSentSupportFeedback();
                        break;
                    case "RemindLater":
                        BrinoRio.Services.RateUsService.Instance.SetRemindLater();
                        break;
                    case "NotNow":
                        BrinoRio.Services.RateUsService.Instance.SetNotNow();
                        break;
                    case "StoreOpened":
                        BrinoRio.Services.RateUsService.Instance.SetRatedStore();
                        // Invoke with an async lambda returns that lambda's Task once it reaches
                        // its first await. The task and the upgrade result are discarded.
                        var _ = System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                        {
                            var result = await ShowInAppTrialUpgrade(0, "Gratidão");
                        });
                        break;
                }
                return;
            }

            // This is a prefix match, so any cmd beginning with this name is handled here. The SKU
            // comes after '|', and a blank SKU does nothing.
            if (cmd.StartsWith("ClaimAchievementTheme"))
            {
                string chosenSku = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "";
                if (!string.IsNullOrWhiteSpace(chosenSku))
                {
                    BrinoRio.Services.RateUsService.Instance.SetAchievementClaimed(chosenSku);

                    // Also unlock immediately in state (fail-safe)
                    var state = BrinoRio.Services.LicenseManager.Instance.State;
                    // The list is copied from the state, and a SKU is added only if missing. State
                    // is saved only on change, so repeated claims of the same SKU do not rewrite
                    // it.
                    var unlockedList = new List<string>(state.UnlockedThemes ?? Array.Empty<string>());
                    if (!unlockedList.Contains(chosenSku))
                    {
                        unlockedList.Add(chosenSku);
                        state.UnlockedThemes = unlockedList.ToArray();
                        BrinoRio.Services.LicenseManager.Instance.SaveState();
                    }

                    var rwm = ((App)System.Windows.Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                    if (rwm != null)
                    {
                        rwm.BroadcastAsync(new { type = "ACHIEVEMENT_THEME_UNLOCKED", sku = chosenSku });
                    }
                    SendStateToWeb();

                    // This is a fire-and-forget POST with a 6-second timeout, and every failure is
                    // swallowed. The local unlock above stands whether or not the request
                    // succeeds.
                    _ = Task.Run(async () => {
                        try
                        {
                            using var client = new System.Net.Http.HttpClient();
                            client.Timeout = TimeSpan.FromSeconds(6);
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "YOUR_INGEST_TOKEN");
                            var payload = new { deviceName = Environment.MachineName, sku = chosenSku };
                            var jsonContent = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                            await client.PostAsync("https://backend.example/api/v1/user/skus/claim", jsonContent);
                        }
                        catch { }
                    });
                }
                return;
            }

            // The remaining commands match by exact, case-sensitive name. Anything unmatched is
            // ignored.
            switch (cmd)
            {
                case "LiteMode":
                    // The window is hidden and the WebView disposed before a forced collection, so
                    // the freed browser objects can be reclaimed. Later branches check webView for
                    // null because of this.
                    this.Hide();
                    this.DisposeWebView();
                    GC.Collect();
                    break;
                case "ToggleStartMinimized":
                    this.ToggleStartMinimized();
                    SendStateToWeb();
                    break;
                case "ToggleAutostart":
                    this.ToggleAutostart();
                    SendStateToWeb();
                    break;
                case "ToggleInactivityReminder":
                    if (this.config == null) break;
                    this.config.EnableInactivityReminder = !this.config.EnableInactivityReminder;
                    this.SaveConfig();
                    this.SendStateToWeb();
                    break;
                case "ToggleWallpaper":
                    bool? forceState = null;
                    // An optional "true" or "false" forces the wallpaper state. A missing or
                    // unparseable value passes null.
                    if (parts_cmd.Length > 1 && bool.TryParse(parts_cmd[1].Trim(), out bool parsedBool))
                    {
                        forceState = parsedBool;
                    }
                    WallpaperManager.Instance.ToggleWallpaper(forceState);
                    this.SendStateToWeb();
                    break;
                case "SetWallpaperTheme":
                    string selectedTheme = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "web_cyber_clean";
                    WallpaperManager.Instance.SetTheme(selectedTheme);
                    this.SendStateToWeb();
                    break;
                case "SetWallpaperResolution":
                    string selectedRes = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "fhd";
                    WallpaperManager.Instance.SetResolution(selectedRes);
                    this.SendStateToWeb();
                    break;
                case "SetWallpaperMultiMonitorMode":
                    string selectedMultiMode = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "primary";
                    WallpaperManager.Instance.SetMultiMonitorMode(selectedMultiMode);
                    this.SendStateToWeb();
                    break;
                case "SetWallpaperSensorConfig":
                    // The full message is split again because parts_cmd holds at most one split.
                    // For example, "SetWallpaperSensorConfig|secondary|125|top" gives monitor
                    // "secondary", scale "125" and position "top". Missing fields take the
                    // defaults shown, and all values stay strings.
                    string[] wParts = message.Split('|');
                    string targetMonitor = wParts.Length > 1 ? wParts[1].Trim() : "primary";
                    string sensorScale = wParts.Length > 2 ? wParts[2].Trim() : "100";
                    string sensorPosition = wParts.Length > 3 ? wParts[3].Trim() : "center";
                    WallpaperManager.Instance.SetWallpaperSensorConfig(targetMonitor, sensorScale, sensorPosition);
                    this.SendStateToWeb();
                    break;
                case "PreviewWallpaperTheme":
                    string previewTargetTheme = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "web_cyber_clean";
                    WallpaperManager.Instance.StartPreview(previewTargetTheme, 30);
                    this.SendStateToWeb();
                    break;
                case "RestoreOriginalWallpaper":
                    WallpaperManager.Instance.RestoreOriginalWallpaper();
                    this.SendStateToWeb();
                    break;
                case "SetCustomWallpaperConfig":
                    // Fields are positional after the name: style, position, color, background,
                    // show-FPS, X, Y, shadow, metrics JSON. Numbers parse with the invariant
                    // culture, so "0.5" reads the same under any locale. Invalid or missing
                    // booleans and numbers become null.
                    string[] cParts = message.Split('|');
                    string overlayStyle = cParts.Length > 1 ? cParts[1].Trim() : "bar";
                    string overlayPosition = cParts.Length > 2 ? cParts[2].Trim() : "bottom";
                    string color = cParts.Length > 3 ? cParts[3].Trim() : "#00e5ff";
                    string bgStyle = cParts.Length > 4 ? cParts[4].Trim() : "dark";
                    bool? showFps = null;
                    if (cParts.Length > 5 && bool.TryParse(cParts[5].Trim(), out bool parsedShowFps)) showFps = parsedShowFps;
                    double? customX = null;
                    if (cParts.Length > 6 && double.TryParse(cParts[6].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedX)) customX = parsedX;
                    double? customY = null;
                    if (cParts.Length > 7 && double.TryParse(cParts[7].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedY)) customY = parsedY;
                    string shadowStyle = cParts.Length > 8 ? cParts[8].Trim() : "Outline";
                    string metricsJson = cParts.Length > 9 ? cParts[9].Trim() : "";
                    WallpaperManager.Instance.SetCustomWallpaperConfig(overlayStyle, overlayPosition, color, bgStyle, showFps, customX, customY, shadowStyle, metricsJson);
                    this.SendStateToWeb();
                    break;
                case "SetWallpaperCustomCoordinates":
                    string[] coords = message.Split('|');
                    // The command needs at least four fields and two numbers that parse. Otherwise
                    // nothing changes and no state is resent.
                    if (coords.Length >= 4 && double.TryParse(coords[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cx) && double.TryParse(coords[2].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cy))
                    {
                        string anchor = coords[3].Trim();
                        WallpaperManager.Instance.SetCustomCoordinates(cx, cy, anchor);
                        this.SendStateToWeb();
                    }
                    break;
                case "ToggleOverlay":
                    bool? forceOvState = null;
                    // As with the wallpaper toggle, an optional "true" or "false" forces the
                    // overlay state; otherwise null is passed.
                    if (parts_cmd.Length > 1 && bool.TryParse(parts_cmd[1].Trim(), out bool parsedOv))
                    {
                        forceOvState = parsedOv;
                    }
                    BrinoRio.Services.OverlayManager.Instance.ToggleOverlay(forceOvState);
                    this.SendStateToWeb();
                    break;
                case "ToggleOverlayEditMode":
                    BrinoRio.Services.OverlayManager.Instance.ToggleEditMode();
                    this.SendStateToWeb();
                    break;
                case "SetOverlayHotkey":
                    // A missing or blank key falls back to F10.
                    string newKey = parts_cmd.Length > 1 ? parts_cmd[1].Trim() : "F10";
                    if (string.IsNullOrWhiteSpace(newKey)) newKey = "F10";
                    bool success = this.RegisterOverlayHotkey(newKey);
                    if (success)
                    {
                        // The config is updated only after registration succeeds, so the saved key
                        // is always one that registered.
                        this.config.OverlayHotkey = newKey;
                        this.SaveConfig();
                        this.SendStateToWeb();
                        this.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "hotkey_changed", success = true, key = newKey }));
                    }
                    else
                    {
                        // On failure, the key kept in config (or F10) is registered again, and the
                        // page is told that the requested key is in use.
                        this.RegisterOverlayHotkey(this.config.OverlayHotkey ?? "F10");
                        this.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "hotkey_changed", success = false, key = this.config.OverlayHotkey ?? "F10", message = "key_in_use" }));
                    }
                    break;
                case "GetOverlayConfig":
                    this.webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { type = "overlay_config_data", data = BrinoRio.Services.OverlayManager.Instance.Config }));
                    break;
                case "GetGameHistory":
                    var summaryInit = await BrinoRio.Services.GameHistoryService.Instance.GetSummaryAsync(this.config.EnableGameHistory, 30).ConfigureAwait(true);
                    this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "game_history_data", data = summaryInit }));
                    break;
                case "ClearGameHistory":
                    BrinoRio.Services.GameHistoryService.Instance.ClearHistory();
                    var summaryClr = await BrinoRio.Services.GameHistoryService.Instance.GetSummaryAsync(this.config.EnableGameHistory, 30).ConfigureAwait(true);
                    this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "game_history_data", data = summaryClr }));
                    break;
                case "ToggleGameHistory":
                    // The config flag and PresentMonProvider's static flag are kept in step before
                    // the summary is reloaded.
                    this.config.EnableGameHistory = !this.config.EnableGameHistory;
                    this.SaveConfig();
                    PresentMonProvider.EnableGameHistory = this.config.EnableGameHistory;
                    var summaryToggle = await BrinoRio.Services.GameHistoryService.Instance.GetSummaryAsync(this.config.EnableGameHistory, 30).ConfigureAwait(true);
                    this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "game_history_data", data = summaryToggle }));
                    break;
                case "Restart":
                    this.TerminateApplication(restart: true);
                    break;
                case "Stop":
                    this.TerminateApplication(restart: false);
                    break;
                case "FixFirewall":
                    // GetRequiredService throws if the diagnostics service is not registered.
                    // Success and failure are reported as separate events before the result goes
                    // to the page.
                    if (((App)System.Windows.Application.Current).ServiceProvider != null)
                    {
                        BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("firewall_fix_clicked", new { port = 8000 });
                        bool fixResult = await ((App)System.Windows.Application.Current).ServiceProvider.GetRequiredService<BrinoRio.Core.Diagnostics.SystemDiagnostics>().FixFirewallAsync();
                        if (fixResult)
                        {
                            BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("firewall_fix_success", new { port = 8000 });
                        }
                        else
                        {
                            BrinoRio.Core.Diagnostics.TelemetryLogger.LogEvent("firewall_fix_failed", new { port = 8000 });
                        }
                        var firewallFixResult = new { type = "firewallFixResult", success = fixResult };
                        this.webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(firewallFixResult));
                        this.SendStateToWeb();
                    }
                    break;
                case "FixSystemAndGamingMode":
                case "EnableGamingMode":
                case "FixMode2System":
                    // The three command names share one path, chosen by whether this process
                    // already runs as administrator.
                    var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                    if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                    {
                        // The task is not awaited. The state is sent from the UI thread once the
                        // fix completes.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            // Gaming mode, autostart, the PawnIO driver, the firewall and the sensors.
                            await RunSystemFixAsync();
                            System.Windows.Application.Current.Dispatcher.Invoke(() => this.SendStateToWeb());
                        });
                    }
                    else
                    {
                        // The game name comes after '|' and defaults to "Unknown". It is persisted
                        // with the start time because this process exits right after launching the
                        // elevated copy.
                        string gameName = parts_cmd.Length > 1 ? parts_cmd[1] : "Unknown";
                        this.config.PendingFixGameName = gameName;
                        this.config.PendingFixStartTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        this.SaveConfig();

                        BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("advanced_mode_fix_clicked", new { source = "desktop_warning_card" });
                        // The executable path comes from the current process path, falling back to
                        // the main module and then a fixed file name.
                        string exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "BrinoRio.exe";
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = "--setup-gaming-mode",
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        try
                        {
                            Process.Start(startInfo);
                            try { this.TrayIcon?.Dispose(); } catch { }
                            // The app exits only after Process.Start returns. If the start throws,
                            // for example because the elevation prompt was declined, the app keeps
                            // running and resends its state.
                            Environment.Exit(0);
                        }
                        catch
                        {
                            this.SendStateToWeb();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The upgrade offered in-app is the Store's own purchase dialog for PRO; trialDays and
        /// campaign name the offer in the analytics event. Nothing is granted here.
        /// </summary>
        private async Task<(bool success, string message, bool alreadyPurchased)> ShowInAppTrialUpgrade(int trialDays, string campaign)
        {
            // The analytics event is fire-and-forget. The Store purchase result is returned
            // unchanged, and the StoreOpened caller discards it.
            _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("in_app_trial_upgrade_shown", new { trialDays, campaign });
            return await BrinoRio.Services.MicrosoftStoreManager.Instance.PurchaseProductAsync();
        }
    }
}
