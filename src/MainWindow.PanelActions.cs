using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BrinoRio.Services;
using BrinoRio.Core.Transport;
using BrinoRio.Core.Diagnostics;
using BrinoRio.Core.Services;
using BrinoRio.Core.Providers;
using H.NotifyIcon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using LicenseManager = BrinoRio.Services.LicenseManager;

namespace BrinoRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends the current application state to the embedded web UI.
        /// </summary>
        public void SendStateToWeb()
        {
            // 1. Coleta dados do cliente e status dos serviços
            int clients = 0;
            bool isFirewallOk = true;
            List<string> unlockedItems = new List<string>();
            List<string> connectedIps = new List<string>();
            ConnectedDeviceInfo deviceInfo = null;

            // Obtém o diagnóstico de firewall do serviço de injeção
            if (App.Current is App appCurrent && appCurrent.ServiceProvider != null)
            {
                var diagService = appCurrent.ServiceProvider.GetService<SystemDiagnostics>();
                if (diagService != null)
                {
                    isFirewallOk = diagService.FirewallOk;
                }
            }

            Dictionary<string, string> productPrices = new Dictionary<string, string>();
            bool isBrowserClientConnected = false;
            int mobileCount = 0, browserCount = 0;
            try
            {
                var rws = ((App)Application.Current).ServiceProvider.GetService<RawWebSocketManager>();
                if (rws != null)
                {
                    mobileCount = rws.ConnectedMobileClients;
                    browserCount = rws.ConnectedBrowserClients;
                    clients = mobileCount;
                    connectedIps = rws.GetConnectedIps();
                    unlockedItems = rws.GetAllUnlockedItems();
                    deviceInfo = rws.GetConnectedMobileDeviceInfo();
                    productPrices = rws.GetProductPrices() ?? new Dictionary<string, string>();
                    isBrowserClientConnected = rws.HasActiveBrowserClient() || browserCount > 0;
                }
            }
            catch { }

            // Load USD/BRL prices for all web languages using Regional Store Validation
            bool isBrazil = false;
            string currentReg = "BR";
            try
            {
                currentReg = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
                isBrazil = string.Equals(currentReg, "BR", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                isBrazil = string.Equals(System.Globalization.CultureInfo.CurrentUICulture.Name, "pt-BR", StringComparison.OrdinalIgnoreCase);
            }
            string priceProStr = isBrazil ? "R$ 15,90" : "$6.99";
            string priceSentStr = isBrazil ? "R$ 11,90" : "$4.49";

            if (!productPrices.ContainsKey("dranedex_pro"))
                productPrices["dranedex_pro"] = priceProStr;
            if (!productPrices.ContainsKey("dranedex_sentinel"))
                productPrices["dranedex_sentinel"] = priceSentStr;

            // MASTER KEY: Merge local JWT License status
            try
            {
                var jwtState = LicenseManager.Instance.State;
                if (jwtState != null)
                {
                    if (jwtState.IsPro && !unlockedItems.Contains("ALL"))
                        unlockedItems.Add("ALL");
                    if (jwtState.HasSentinel && !unlockedItems.Contains("theme_sentinel"))
                        unlockedItems.Add("theme_sentinel");
                    if (jwtState.UnlockedThemes != null)
                    {
                        foreach (var theme in jwtState.UnlockedThemes)
                        {
                            if (!string.IsNullOrEmpty(theme) && !unlockedItems.Contains(theme))
                                unlockedItems.Add(theme);
                        }
                    }
                }
            }
            catch { }

            // SERVER-SIDE REGISTRY SOURCE OF TRUTH: Bypass local JWT cache if unlocked via web Code Redeemer
            try
            {
                var lm = LicenseManager.Instance;
                if (lm != null)
                {
                    if (lm.IsProGlobalRemote && !unlockedItems.Contains("ALL"))
                        unlockedItems.Add("ALL");
                    foreach (var rfs in lm.RemoteFreeSkus)
                    {
                        if (rfs.Equals("dranedex_sentinel", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!unlockedItems.Contains("theme_sentinel"))
                                unlockedItems.Add("theme_sentinel");
                        }
                        else if (rfs.Equals("dranedex_pro", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!unlockedItems.Contains("ALL"))
                                unlockedItems.Add("ALL");
                        }
                        else
                        {
                            if (!unlockedItems.Contains(rfs, StringComparer.OrdinalIgnoreCase))
                                unlockedItems.Add(rfs);
                        }
                    }
                }
            }
            catch { }

            // calculate external diagnostics status for hardware diagnostic wizard
            try
            {
                var diagService = ((App)Application.Current).ServiceProvider?.GetService<IHardwareDiagnosticsService>();
                if (diagService != null)
                {
                    bool isPresentMonInstalled = File.Exists(Path.Combine(AppContext.BaseDirectory, "PresentMon.exe"));
                    diagService.SetExternalDiagnostics(isFirewallOk, clients > 0, isPresentMonInstalled);
                }
            }
            catch { }

            // Track connection state changes for tray tooltip
            bool isConnected = clients > 0;
            if (_lastConnectedState != isConnected)
            {
                _lastConnectedState = isConnected;
                // Update tray tooltip only on state transitions
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (TrayIcon != null)
                    {
                        if (!isConnected)
                        {
                            TrayIcon.ToolTipText = appName;
                        }
                        else
                        {
                            string rawLang = !string.IsNullOrWhiteSpace(config?.Language) ? config.Language : DetectSystemLanguage();
                            string normalizedLang = rawLang.ToLowerInvariant();

                            string connectedPrefix = normalizedLang switch
                            {
                                "en" => "Connected",
                                "es" => "Conectado",
                                "fr" => "Connecté",
                                "pl" => "Połączono",
                                "ru" => "Подключено",
                                _ => "Conectado"
                            };

                            TrayIcon.ToolTipText = $"{appName} ({connectedPrefix})";
                        }
                    }
                });
            }

            // Track last client active engagement tracking (Persistent across reboots)
            if (isConnected)
            {
                if (config != null)
                {
                    config.LastClientConnectedUtcTicks = DateTime.UtcNow.Ticks;
                    config.HasConnectedAtLeastOnce = true;
                }
            }
            else
            {
                // No phone connected. Check if inactivity toast should be triggered
                CheckInactivityEngagementToast();
            }

            // Fetch Guardian Agent states from service container
            int monitorState = 0;
            float cpuTemp = 0;
            int fps = 0;
            string gameName = string.Empty;
            string rawGameName = string.Empty;
            int gamePlayTime = 0;

            if (((App)Application.Current)?.ServiceProvider != null)
            {
                var guiState = ((App)Application.Current).ServiceProvider.GetService<GuiStateService>();
                if (guiState != null)
                {
                    monitorState = guiState.MonitorState;
                    cpuTemp = guiState.CpuTemp;
                    fps = guiState.Fps;
                    gameName = guiState.GameName;
                    rawGameName = guiState.RawGameName;
                    gamePlayTime = guiState.GamePlayTimeSeconds;

                    if (monitorState >= 2 && clients > 0)
                    {
                        ShowReadyToast();
                    }
                }
            }

            // 2. Envia estado
            try
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    var stateObj = new
                    {
                        type = "stateUpdate",
                        startMinimized = config.StartMinimized,
                        autoStartEnabled = IsAutoStartEnabled(),
                        enableInactivityReminder = config.EnableInactivityReminder,
                        isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),
                        isFirewallOk = isFirewallOk,
                        isIntelCpu = _cachedIsIntelCpu,
                        isPawnIoInstalled = _cachedPawnIoInstalled,
                        isRebootRequired = _cachedRebootRequired,
                        isUsbDetected = _cachedUsbDetected,
                        connectedClients = clients,
                        mobileCount = mobileCount,
                        browserCount = browserCount,
                        connectedIps = connectedIps,
                        connectedDevice = deviceInfo,
                        isConnectedAndroid = isBrowserClientConnected,
                        unlockedItems = unlockedItems,
                        activeFreeSku = LicenseManager.Instance?.WeeklyFreeSku ?? "",
                        productPrices = productPrices,
                        isPro = unlockedItems.Contains("ALL"),
                        isBrazil = isBrazil,
                        currentRegion = currentReg,
                        osUsername = Environment.UserName,
                        monitorState = monitorState,
                        cpuTemp = cpuTemp,
                        fps = fps,
                        isInGame = (monitorState >= 2),
                        gameName = gameName,
                        rawGameName = rawGameName,
                        gamePlayTime = gamePlayTime,
                        gameAliases = Core.Services.GameAliasManager.Instance.GetAllAliases(),
                        activeTheme = config.ActiveTheme ?? "theme_classic",
                        activeWebTheme = config.ActiveWebTheme ?? "web_cyber_clean",
                        activeWebPalette = config.ActiveWebPalette ?? "default",
                        language = !string.IsNullOrWhiteSpace(config.Language) ? config.Language : DetectSystemLanguage(),
                        activeCustomThemeJson = config.ActiveCustomThemeJson,
                        customThemesListJson = config.CustomThemesListJson ?? "[]",
                        isAchievementClaimed = RateUsService.Instance.IsAchievementClaimed,
                        isAchievementEligible = RateUsService.Instance.IsAchievementEligible,
                        hasRatedStore = RateUsService.Instance.HasRatedStore,
                        isOverlayEnabled = OverlayManager.Instance.IsOverlayEnabled,
                        isEditMode = OverlayManager.Instance.IsEditMode,
                        overlayHotkey = config.OverlayHotkey ?? "F10",
                        isWallpaperEnabled = WallpaperManager.Instance.IsWallpaperEnabled,
                        wallpaperActiveTheme = WallpaperManager.Instance.ActiveTheme,
                        wallpaperResolution = WallpaperManager.Instance.Resolution,
                        wallpaperMultiMonitorMode = WallpaperManager.Instance.MultiMonitorMode,
                        wallpaperTargetMonitor = WallpaperManager.Instance.TargetMonitor,
                        wallpaperSensorScale = WallpaperManager.Instance.SensorScale,
                        wallpaperSensorPosition = WallpaperManager.Instance.SensorPosition,
                        wallpaperMonitorsList = WallpaperManager.GetScreensList(),
                        wallpaperIsPaused = WallpaperManager.Instance.IsPaused,
                        wallpaperIsPreviewActive = WallpaperManager.Instance.IsPreviewActive,
                        wallpaperCustomOverlayStyle = WallpaperManager.Instance.CustomOverlayStyle,
                        wallpaperCustomOverlayPosition = WallpaperManager.Instance.CustomOverlayPosition,
                        wallpaperCustomColor = WallpaperManager.Instance.CustomColor,
                        wallpaperCustomBgStyle = WallpaperManager.Instance.CustomBgStyle,
                        wallpaperCustomShowFps = WallpaperManager.Instance.CustomShowFps,
                        wallpaperCustomX = WallpaperManager.Instance.CustomX,
                        wallpaperCustomY = WallpaperManager.Instance.CustomY,
                        wallpaperCustomShadowStyle = WallpaperManager.Instance.CustomShadowStyle,
                        wallpaperCustomMetricsJson = WallpaperManager.Instance.CustomMetricsJson,
                        wallpaperHasCustomBackground = System.IO.File.Exists(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "wallpapers", "user_custom_wallpaper.png")),
                        wallpaperHasOriginal = !string.IsNullOrEmpty(WallpaperManager.Instance.OriginalWallpaperPath),
                        currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        firebaseDeviceId = BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.DeviceId,
                        sentinelSettings = new
                        {
                            alertsEnabled = config.SentinelSettings.AlertsEnabled,
                            vibrateEnabled = config.SentinelSettings.VibrateEnabled,
                            soundEnabled = config.SentinelSettings.SoundEnabled,
                            visualAlertEnabled = config.SentinelSettings.VisualAlertEnabled,
                            advancedAlertsEnabled = config.SentinelSettings.AdvancedAlertsEnabled,
                            cpuTempEnabled = config.SentinelSettings.CpuTempEnabled,
                            cpuTempMax = config.SentinelSettings.CpuTempMax,
                            gpuTempEnabled = config.SentinelSettings.GpuTempEnabled,
                            gpuTempMax = config.SentinelSettings.GpuTempMax,
                            fpsLowEnabled = config.SentinelSettings.FpsLowEnabled,
                            fpsLowMin = config.SentinelSettings.FpsLowMin,
                            gpuHotspotEnabled = config.SentinelSettings.GpuHotspotEnabled,
                            gpuHotspotMax = config.SentinelSettings.GpuHotspotMax,
                            vramUsageEnabled = config.SentinelSettings.VramUsageEnabled,
                            vramUsageMax = config.SentinelSettings.VramUsageMax,
                            ramUsageEnabled = config.SentinelSettings.RamUsageEnabled,
                            ramUsageMax = config.SentinelSettings.RamUsageMax,
                            frameTimeEnabled = config.SentinelSettings.FrameTimeEnabled,
                            frameTimeMax = config.SentinelSettings.FrameTimeMax,
                            cpuPowerEnabled = config.SentinelSettings.CpuPowerEnabled,
                            cpuPowerMax = config.SentinelSettings.CpuPowerMax,
                            gpuPowerEnabled = config.SentinelSettings.GpuPowerEnabled,
                            gpuPowerMax = config.SentinelSettings.GpuPowerMax
                        }
                    };
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(stateObj));
                }
            }
            catch (Exception) { }
        }

        private async Task RunBackgroundSystemStateWorkerAsync(System.Threading.CancellationToken token)
        {
            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Firewall, Executable and Phone checks
                        bool isFirewallOk = false;
                        try
                        {
                            if (Application.Current is App appCurrent && appCurrent.ServiceProvider != null)
                            {
                                var firewallDiag = appCurrent.ServiceProvider.GetService<SystemDiagnostics>();
                                if (firewallDiag != null)
                                {
                                    isFirewallOk = firewallDiag.FirewallOk;
                                }
                            }
                        }
                        catch { }

                        string exeDir = AppContext.BaseDirectory;
                        bool isPawnIoInstalled = File.Exists(@"C:\Program Files\PawnIO\PawnIO.sys");
                        bool isRebootRequired = File.Exists(@"C:\Windows\System32\restart_required");

                        bool isUsbDetected = false;
                        try
                        {
                            var dict = new Dictionary<string, string?>
                            {
                                ["mTLSPath"] = System.IO.Path.Combine(exeDir, "certs", "server_client_roots.pem"),
                                ["webTokenSecret"] = ""
                            };
                            var secureTunnel = new BrinoRio.Core.Security.SecureTunnelEngine(new Microsoft.Extensions.Configuration.ConfigurationBuilder().AddInMemoryCollection(dict).Build());
                            isUsbDetected = secureTunnel.IsUsbConnected();
                        }
                        catch { }

                        // Save results to cache
                        _cachedPawnIoInstalled = isPawnIoInstalled;
                        _cachedRebootRequired = isRebootRequired;
                        _cachedUsbDetected = isUsbDetected;

                        bool isPresentMonInstalled = File.Exists(Path.Combine(exeDir, "PresentMon.exe"));

                        // Update hardware diagnostics state
                        var diagService = ((App)Application.Current)?.ServiceProvider?.GetService<IHardwareDiagnosticsService>();
                        if (diagService != null)
                        {
                            bool isPhoneConnected = false;
                            try
                            {
                                var rws = (App.Current as App)?.ServiceProvider.GetService<RawWebSocketManager>();
                                isPhoneConnected = rws != null && rws.ConnectedMobileClients > 0;
                            }
                            catch { }

                            diagService.SetExternalDiagnostics(isFirewallOk, isPhoneConnected, isPresentMonInstalled);
                        }

                        // The web view may only be touched on the UI thread.
                        Dispatcher.Invoke(SendStateToWeb);
                    }
                    catch { }

                    await Task.Delay(1000, token);
                }
            });
        }

        /// <summary>
        /// Checks if the gamer has not connected their phone for 7 days (or for 2 days after install when never connected).
        /// Sends a native Windows engagement toast to reactivate.
        /// </summary>
        private void CheckInactivityEngagementToast()
        {
            try
            {
                if (config == null || !config.EnableInactivityReminder) return;

                var app = App.Current as App;
                var guiState = app?.ServiceProvider?.GetService<GuiStateService>();

                // Skip inactivity notifications while a game is actively running or recording telemetry
                if (guiState != null)
                {
                    if (guiState.MonitorState >= 2 || !string.IsNullOrEmpty(guiState.GameName) || guiState.Fps > 0)
                    {
                        return;
                    }
                }

                long now = DateTime.UtcNow.Ticks;

                // Cooldown of 15 days between inactivity alerts
                if (config.LastInactivityToastUtcTicks > 0)
                {
                    if (now - config.LastInactivityToastUtcTicks < TimeSpan.FromDays(15).Ticks)
                        return;
                }

                // Check inactivity criteria (7 days since the last connection)
                bool isInactive = false;
                if (config.HasConnectedAtLeastOnce)
                {
                    if (config.LastClientConnectedUtcTicks > 0)
                    {
                        long diffTicks = now - config.LastClientConnectedUtcTicks;
                        if (diffTicks >= TimeSpan.FromDays(7).Ticks)
                            isInactive = true;
                    }
                }
                else
                {
                    // User installed but never connected mobile client. Notify after 2 days of installation.
                    if (config.FirstInstallUtcTicks > 0)
                    {
                        long diffTicks = now - config.FirstInstallUtcTicks;
                        if (diffTicks >= TimeSpan.FromDays(2).Ticks)
                            isInactive = true;
                    }
                }

                if (!isInactive) return;

                // Update config and persist
                config.LastInactivityToastUtcTicks = now;
                SaveConfig();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    string rawLang = !string.IsNullOrWhiteSpace(config.Language) ? config.Language : DetectSystemLanguage();
                    string normalizedLang = rawLang.ToLowerInvariant();

                    string title = normalizedLang switch
                    {
                        "en" => appName,
                        "es" => appName,
                        "fr" => appName,
                        "pl" => appName,
                        "ru" => appName,
                        _ => appName
                    };

                    string message = normalizedLang switch
                    {
                        "en" => "Missing DraneDex? If you had any trouble connecting your phone, our support team is here to help!",
                        "es" => "¡Te echamos de menos en DraneDex! Si tuviste problemas para conectar tu móvil, ¡nuestro equipo puede ayudarte!",
                        "fr" => "DraneDex vous manque ? Si vous avez eu des difficultés à connecter votre téléphone, notre équipe est là pour vous aider !",
                        "pl" => "Tęsknisz za DraneDex? Jeśli miałeś problem z połączeniem telefonu, nasz zespół chętnie pomoże!",
                        "ru" => "Скучаете по DraneDex? Если возникли сложности с подключением телефона, наша команда готова помочь!",
                        _ => "Sentindo falta do DraneDex? Se teve dificuldades para conectar seu celular, nossa equipe pode ajudar!"
                    };

                    string btnHelp = normalizedLang switch
                    {
                        "en" => "💬 Open Support & Help",
                        "es" => "💬 Abrir Soporte y Ayuda",
                        "fr" => "💬 Ouvrir l'Assistance",
                        "pl" => "💬 Otwórz Pomoc",
                        "ru" => "💬 Открыть поддержку",
                        _ => "💬 Abrir Suporte & Ajuda"
                    };

                    string btnDismiss = normalizedLang switch
                    {
                        "en" => "Dismiss",
                        "es" => "Descartar",
                        "fr" => "Ignorer",
                        "pl" => "Odrzuć",
                        "ru" => "Закрыть",
                        _ => "Dispensar"
                    };

                    new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                        .AddText(title)
                        .AddText(message)
                        .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                            .SetContent(btnHelp)
                            .AddArgument("action", "open_support"))
                        .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                            .SetContent(btnDismiss)
                            .SetDismissActivation())
                        .Show();
                });
            }
            catch { }
        }

        private async void CoreWebView2_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the app's own panel may send actions; a page from any other origin is ignored.
            if (!e.Source.StartsWith("http://127.0.0.1:8000/", StringComparison.OrdinalIgnoreCase)) return;
            string message = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(message)) return;

            await ProcessIncomingWebMessageAsync(message);
        }

        /// <summary>
        /// Processes incoming messages from the web UI (shared by WebView2 and Browser tabs)
        /// </summary>
        public async Task ProcessIncomingWebMessageAsync(string message)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(message);
                string action = doc.RootElement.GetProperty("action").GetString();

                switch (action)
                {
                    case "ackReady":
                        SendStateToWeb();
                        break;

                    case "saveStartMinimized":
                        config.StartMinimized = doc.RootElement.GetProperty("value").GetBoolean();
                        SaveConfig();
                        SendStateToWeb();
                        break;

                    case "previewWallpaper":
                        {
                            try
                            {
                                // Image Upload validation and resizing
                                if (doc.RootElement.TryGetProperty("customWallpaperBase64", out var customWallpaperEl) &&
                                    customWallpaperEl.ValueKind != JsonValueKind.Null)
                                {
                                    string b64 = customWallpaperEl.GetString();
                                    if (!string.IsNullOrEmpty(b64))
                                    {
                                        if (b64.Contains(","))
                                        {
                                            b64 = b64.Split(',')[1];
                                        }

                                        byte[] raw = Convert.FromBase64String(b64);

                                        // Limit check (above 5 MB blocked silently)
                                        if (raw.Length <= 5_000_000)
                                        {
                                            byte[] processed = WallpaperManager.CropPadAndResizeToMultiple(raw);
                                            string customPath = Path.Combine(
                                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                "BrinoRio", "wallpapers", "user_custom_wallpaper.png");
                                            Directory.CreateDirectory(Path.GetDirectoryName(customPath));
                                            File.WriteAllBytes(customPath, processed);
                                        }
                                    }
                                }

                                // Trigger wallpaper preview engine via key toggle or direct setup
                                bool hasMetrics = doc.RootElement.TryGetProperty("customMetrics", out var mEl) && mEl.ValueKind == JsonValueKind.Array;
                                bool hasStyle = doc.RootElement.TryGetProperty("customShowFps", out _) ||
                                                doc.RootElement.TryGetProperty("customColor", out _) ||
                                                doc.RootElement.TryGetProperty("customBgStyle", out _) ||
                                                doc.RootElement.TryGetProperty("customX", out _) ||
                                                doc.RootElement.TryGetProperty("customY", out _) ||
                                                doc.RootElement.TryGetProperty("customShadowStyle", out _);

                                bool hasMulti = doc.RootElement.TryGetProperty("multiMonitorMode", out var mmEl);
                                bool hasTarget = doc.RootElement.TryGetProperty("targetMonitor", out var tmEl);
                                bool hasSensorOverrides = hasMulti || hasTarget ||
                                                          doc.RootElement.TryGetProperty("sensorScale", out _) ||
                                                          doc.RootElement.TryGetProperty("position", out _) ||
                                                          doc.RootElement.TryGetProperty("res", out _) ||
                                                          doc.RootElement.TryGetProperty("themeName", out _);

                                bool isTogglingOn = doc.RootElement.TryGetProperty("isEnabled", out var onEl) && onEl.GetBoolean() && (!WallpaperManager.Instance.IsPreviewActive);

                                if (hasMetrics || hasStyle)
                                {
                                    var metricsList = new List<string>();
                                    if (hasMetrics)
                                    {
                                        foreach (var m in mEl.EnumerateArray())
                                            metricsList.Add(m.GetString());
                                    }
                                    else
                                    {
                                        var currentList = WallpaperManager.Instance.CustomMetricsJson;
                                        if (!string.IsNullOrEmpty(currentList))
                                        {
                                            try
                                            {
                                                var arr = JsonSerializer.Deserialize<string[]>(currentList);
                                                if (arr != null) metricsList.AddRange(arr);
                                            }
                                            catch { }
                                        }
                                        if (metricsList.Count == 0) metricsList.Add("cpu_temp");
                                    }

                                    string oldSensorScale = WallpaperManager.Instance.SensorScale;
                                    string oldPosition = WallpaperManager.Instance.SensorPosition;

                                    string oldTheme = WallpaperManager.Instance.ActiveTheme;
                                    string oldRes = WallpaperManager.Instance.Resolution;

                                    if (hasMulti)
                                        WallpaperManager.Instance.MultiMonitorMode = mmEl.GetString();

                                    if (hasTarget)
                                    {
                                        int newTm = tmEl.GetInt32();
                                        if (newTm >= 0 && newTm != -101)
                                        {
                                            var libData = ((App)Application.Current)?.ServiceProvider?.GetService<BrinoRio.Services.LibreHardwareMonitorService>();
                                            if (libData != null)
                                            {
                                                var screensList = WallpaperManager.GetScreensList();
                                                if (newTm >= 0 && newTm < screensList.Count && !screensList[newTm].IsSensorSupported)
                                                {
                                                    string gpuVendor = BrinoRio.Native.SystemSlotScanner.GetDominantGpuVendor();
                                                    if (gpuVendor == "NVIDIA" && !libData.IsNvidiaRuntimeFunctional) newTm = -101;
                                                    else if (gpuVendor == "AMD" && !libData.IsAmdRuntimeFunctional) newTm = -101;
                                                    else if (gpuVendor == "Intel" && !libData.IsIntelRuntimeFunctional) newTm = -101;
                                                    else if (gpuVendor == "Desconhecida" && !libData.HasAnyFunctionalRuntime) newTm = -101;
                                                }
                                            }
                                        }
                                        if (newTm != -101)
                                            WallpaperManager.Instance.TargetMonitor = newTm.ToString();
                                    }

                                    if (hasSensorOverrides)
                                    {
                                        string sensorScale = doc.RootElement.TryGetProperty("sensorScale", out var ssEl) ? ssEl.ToString() : oldSensorScale;
                                        string pos = doc.RootElement.TryGetProperty("position", out var posEl) ? posEl.GetString() : oldPosition;
                                        string themeName = doc.RootElement.TryGetProperty("themeName", out var tEl) ? tEl.GetString() : oldTheme;
                                        string resName = doc.RootElement.TryGetProperty("res", out var rEl) ? rEl.GetString() : oldRes;

                                        WallpaperManager.Instance.UpdateCustomOverlayAndApply(
                                            metricsList.ToArray(), sensorScale, pos, themeName, resName);
                                    }
                                    else
                                    {
                                        bool showFps = doc.RootElement.TryGetProperty("showFps", out var showFpsEl) ? showFpsEl.GetBoolean() : WallpaperManager.Instance.CustomShowFps;
                                        bool isTop = doc.RootElement.TryGetProperty("locationTop", out var locationTopEl) ? locationTopEl.GetBoolean() : WallpaperManager.Instance.CustomOverlayPosition == "top-left";
                                        bool isLeft = doc.RootElement.TryGetProperty("locationLeft", out var locationLeftEl) ? locationLeftEl.GetBoolean() : (WallpaperManager.Instance.CustomY > 200);
                                        string glow = doc.RootElement.TryGetProperty("glowColor", out var glowColorEl) ? glowColorEl.GetString() : WallpaperManager.Instance.CustomColor;
                                        string bg = doc.RootElement.TryGetProperty("bgStyle", out var bgStyleEl) ? bgStyleEl.GetString() : WallpaperManager.Instance.CustomBgStyle;
                                        WallpaperManager.Instance.UpdateCustomOverlayAndApply(
                                            showFps, isLeft, metricsList.ToArray(), isTop, glow, bg);
                                    }

                                    var isPreviewing = doc.RootElement.TryGetProperty("isPreviewing", out var prevEl) && prevEl.GetBoolean();

                                    // Determine if this is an explicit visual animation preview click:
                                    // 1. isPreviewing=true flag is active, OR
                                    // 2. themeName is explicitly transmitted and differs from the live state.
                                    bool hasExplicitThemeName = doc.RootElement.TryGetProperty("themeName", out var tEl2);
                                    bool isWindowsVisualAnimation = isPreviewing || (hasExplicitThemeName && tEl2.GetString() != WallpaperManager.Instance.ActiveTheme);

                                    if (isWindowsVisualAnimation)
                                    {
                                        WallpaperManager.Instance.PreviewAnimation();
                                    }
                                    else if (isTogglingOn)
                                    {
                                        WallpaperManager.Instance.TogglePreview();
                                    }
                                    else
                                    {
                                        WallpaperManager.Instance.RefreshPreview(_cachedIsIntelCpu);
                                    }
                                }

                                // Save active settings to config.json
                                await ProcessSaveWallpaperSettingsAsync(doc.RootElement);
                                
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    File.AppendAllText(
                                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                                        $"[PreviewWallpaper Error] {DateTime.Now}: {ex}\n");
                                }
                                catch { }
                            }
                        }
                        break;

                    case "confirmWallpaper":
                        {
                            if (doc.RootElement.TryGetProperty("customWallpaperBase64", out var customWallpaperEl) &&
                                customWallpaperEl.ValueKind != JsonValueKind.Null)
                            {
                                string b64 = customWallpaperEl.GetString();
                                if (!string.IsNullOrEmpty(b64))
                                {
                                    if (b64.Contains(","))
                                    {
                                        b64 = b64.Split(',')[1];
                                    }

                                    byte[] raw = Convert.FromBase64String(b64);

                                    // Limit check (above 5 MB blocked silently)
                                    if (raw.Length <= 5_000_000)
                                    {
                                        byte[] processed = WallpaperManager.CropPadAndResizeToMultiple(raw);
                                        string customPath = Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            "BrinoRio", "wallpapers", "user_custom_wallpaper.png");
                                        Directory.CreateDirectory(Path.GetDirectoryName(customPath));
                                        File.WriteAllBytes(customPath, processed);
                                    }
                                }
                            };

                            bool hasMetrics = doc.RootElement.TryGetProperty("customMetrics", out var mEl) && mEl.ValueKind == JsonValueKind.Array;
                            bool hasStyle = doc.RootElement.TryGetProperty("customShowFps", out _) ||
                                            doc.RootElement.TryGetProperty("customColor", out _) ||
                                            doc.RootElement.TryGetProperty("customBgStyle", out _) ||
                                            doc.RootElement.TryGetProperty("customX", out _) ||
                                            doc.RootElement.TryGetProperty("customY", out _) ||
                                            doc.RootElement.TryGetProperty("customShadowStyle", out _);

                            bool hasMulti = doc.RootElement.TryGetProperty("multiMonitorMode", out var mmEl);
                            bool hasTarget = doc.RootElement.TryGetProperty("targetMonitor", out var tmEl);
                            bool hasSensorOverrides = hasMulti || hasTarget ||
                                                      doc.RootElement.TryGetProperty("sensorScale", out _) ||
                                                      doc.RootElement.TryGetProperty("position", out _) ||
                                                      doc.RootElement.TryGetProperty("res", out _) ||
                                                      doc.RootElement.TryGetProperty("themeName", out _);

                            bool isTogglingOn = doc.RootElement.TryGetProperty("isEnabled", out var onEl) && onEl.GetBoolean() && (!WallpaperManager.Instance.IsPreviewActive);

                            if (hasMetrics || hasStyle)
                            {
                                var metricsList = new List<string>();
                                if (hasMetrics)
                                {
                                    foreach (var m in mEl.EnumerateArray())
                                        metricsList.Add(m.GetString());
                                }
                                else
                                {
                                    var currentList = WallpaperManager.Instance.CustomMetricsJson;
                                    if (!string.IsNullOrEmpty(currentList))
                                    {
                                        try
                                        {
                                            var arr = JsonSerializer.Deserialize<string[]>(currentList);
                                            if (arr != null) metricsList.AddRange(arr);
                                        }
                                        catch { }
                                    }
                                    if (metricsList.Count == 0) metricsList.Add("cpu_temp");
                                }

                                string oldSensorScale = WallpaperManager.Instance.SensorScale;
                                string oldPosition = WallpaperManager.Instance.SensorPosition;

                                string oldTheme = WallpaperManager.Instance.ActiveTheme;
                                string oldRes = WallpaperManager.Instance.Resolution;

                                if (hasMulti)
                                    WallpaperManager.Instance.MultiMonitorMode = mmEl.GetString();

                                if (hasTarget)
                                {
                                    int newTm = tmEl.GetInt32();
                                    if (newTm >= 0 && newTm != -101)
                                    {
                                        var libData = ((App)Application.Current)?.ServiceProvider?.GetService<BrinoRio.Services.LibreHardwareMonitorService>();
                                        if (libData != null)
                                        {
                                            var screensList = WallpaperManager.GetScreensList();
                                            if (newTm >= 0 && newTm < screensList.Count && !screensList[newTm].IsSensorSupported)
                                            {
                                                string gpuVendor = BrinoRio.Native.SystemSlotScanner.GetDominantGpuVendor();
                                                if (gpuVendor == "NVIDIA" && !libData.IsNvidiaRuntimeFunctional) newTm = -101;
                                                else if (gpuVendor == "AMD" && !libData.IsAmdRuntimeFunctional) newTm = -101;
                                                else if (gpuVendor == "Intel" && !libData.IsIntelRuntimeFunctional) newTm = -101;
                                                else if (gpuVendor == "Desconhecida" && !libData.HasAnyFunctionalRuntime) newTm = -101;
                                            }
                                        }
                                    }
                                    if (newTm != -101)
                                        WallpaperManager.Instance.TargetMonitor = newTm.ToString();
                                }

                                if (hasSensorOverrides)
                                {
                                    string sensorScale = doc.RootElement.TryGetProperty("sensorScale", out var ssEl) ? ssEl.ToString() : oldSensorScale;
                                    string pos = doc.RootElement.TryGetProperty("position", out var posEl) ? posEl.GetString() : oldPosition;
                                    string themeName = doc.RootElement.TryGetProperty("themeName", out var tEl) ? tEl.GetString() : oldTheme;
                                    string resName = doc.RootElement.TryGetProperty("res", out var rEl) ? rEl.GetString() : oldRes;

                                    WallpaperManager.Instance.UpdateCustomOverlayAndApply(
                                        metricsList.ToArray(), sensorScale, pos, themeName, resName);
                                }
                                else
                                {
                                    bool showFps = doc.RootElement.TryGetProperty("showFps", out var showFpsEl) ? showFpsEl.GetBoolean() : WallpaperManager.Instance.CustomShowFps;
                                    bool isTop = doc.RootElement.TryGetProperty("locationTop", out var locationTopEl) ? locationTopEl.GetBoolean() : WallpaperManager.Instance.CustomOverlayPosition == "top-left";
                                    bool isLeft = doc.RootElement.TryGetProperty("locationLeft", out var locationLeftEl) ? locationLeftEl.GetBoolean() : (WallpaperManager.Instance.CustomY > 200);
                                    string glow = doc.RootElement.TryGetProperty("glowColor", out var glowColorEl) ? glowColorEl.GetString() : WallpaperManager.Instance.CustomColor;
                                    string bg = doc.RootElement.TryGetProperty("bgStyle", out var bgStyleEl) ? bgStyleEl.GetString() : WallpaperManager.Instance.CustomBgStyle;
                                    WallpaperManager.Instance.UpdateCustomOverlayAndApply(
                                        showFps, isLeft, metricsList.ToArray(), isTop, glow, bg);
                                }

                                var isPreviewing = doc.RootElement.TryGetProperty("isPreviewing", out var prevEl) && prevEl.GetBoolean();

                                // Determine if this is an explicit visual animation preview click:
                                // 1. isPreviewing=true flag is active, OR
                                // 2. themeName is explicitly transmitted and differs from the live state.
                                bool hasExplicitThemeName = doc.RootElement.TryGetProperty("themeName", out var tEl2);
                                bool isWindowsVisualAnimation = isPreviewing || (hasExplicitThemeName && tEl2.GetString() != WallpaperManager.Instance.ActiveTheme);

                                if (isWindowsVisualAnimation)
                                {
                                    WallpaperManager.Instance.PreviewAnimation();
                                }
                                else if (isTogglingOn)
                                {
                                    WallpaperManager.Instance.TogglePreview();
                                }
                                else
                                {
                                    WallpaperManager.Instance.RefreshPreview(_cachedIsIntelCpu);
                                }
                            }

                            IsAnimationPreviewRequested(doc, WallpaperManager.Instance.ActiveTheme);

                            // 2. Save the confirmation to WallpaperEngineSettings in config file
                            config.WallpaperEngineSettings.IsEnabled = doc.RootElement.TryGetProperty("isEnabled", out var enEl) && enEl.GetBoolean();
                            config.WallpaperEngineSettings.ActiveTheme = doc.RootElement.TryGetProperty("themeName", out var thEl) ? thEl.GetString() : "wallpaper_v5";
                            config.WallpaperEngineSettings.Resolution = doc.RootElement.TryGetProperty("res", out var rEl2) ? rEl2.GetString() : "1080p";
                            config.WallpaperEngineSettings.MultiMonitorMode = doc.RootElement.TryGetProperty("multiMonitorMode", out var mmEl2) ? mmEl2.GetString() : "same";
                            config.WallpaperEngineSettings.TargetMonitor = doc.RootElement.TryGetProperty("targetMonitor", out var tmEl2) ? tmEl2.GetInt32() : 0;
                            config.WallpaperEngineSettings.SensorScale = doc.RootElement.TryGetProperty("sensorScale", out var ssEl2) ? ssEl2.GetInt32() : 8;
                            config.WallpaperEngineSettings.SensorPosition = doc.RootElement.TryGetProperty("position", out var posEl2) ? posEl2.GetString() : "tr";

                            SaveConfig();
                        }
                        break;

                    case "saveWallpaperSettings":
                        await ProcessSaveWallpaperSettingsAsync(doc.RootElement);
                        break;

                    case "resetCustomTheme":
                        {
                            string customPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "BrinoRio", "wallpapers", "user_custom_wallpaper.png");
                            if (File.Exists(customPath))
                            {
                                File.Delete(customPath);
                            }
                            config.WallpaperEngineSettings.IsEnabled = false;
                            SaveConfig();
                            WallpaperManager.Instance.SetWallpaper(false, "", _cachedIsIntelCpu);
                        }
                        break;

                    case "toggleWallpaperPause":
                        {
                            bool isPausedNow = doc.RootElement.TryGetProperty("value", out var pausedEl) && pausedEl.GetBoolean();
                            if (isPausedNow)
                            {
                                WallpaperManager.Instance.PreviewPause();
                            }
                            else
                            {
                                WallpaperManager.Instance.PreviewResume();
                            }
                            SendStateToWeb();
                        }
                        break;

                    case "saveOverlaySettings":
                        {
                            config.OverlaySettings.IsEnabled = doc.RootElement.TryGetProperty("isEnabled", out var enEl) && enEl.GetBoolean();
                            config.OverlaySettings.ShowFps = doc.RootElement.TryGetProperty("showFps", out var fpsEl) && fpsEl.GetBoolean();

                            if (doc.RootElement.TryGetProperty("metrics", out var mEl) && mEl.ValueKind == JsonValueKind.Array)
                            {
                                var list = new List<string>();
                                foreach (var item in mEl.EnumerateArray())
                                {
                                    list.Add(item.GetString());
                                }
                                config.OverlaySettings.Metrics = list;
                            }

                            if (doc.RootElement.TryGetProperty("x", out var xEl)) config.OverlaySettings.X = xEl.GetDouble();
                            if (doc.RootElement.TryGetProperty("y", out var yEl)) config.OverlaySettings.Y = yEl.GetDouble();
                            if (doc.RootElement.TryGetProperty("scale", out var sEl)) config.OverlaySettings.Scale = sEl.GetDouble();
                            if (doc.RootElement.TryGetProperty("color", out var cEl)) config.OverlaySettings.Color = cEl.GetString();
                            if (doc.RootElement.TryGetProperty("opacity", out var oEl)) config.OverlaySettings.Opacity = oEl.GetDouble();

                            if (doc.RootElement.TryGetProperty("hotkey", out var hEl))
                            {
                                string normalizedHotkey = DevicePriorityHelper.NormalizeOverlayHotkey(hEl.GetString());
                                config.OverlayHotkey = normalizedHotkey;
                                RegisterOverlayHotkey(normalizedHotkey);
                            }

                            SaveConfig();
                            OverlayManager.Instance.UpdateSettings(config.OverlaySettings);
                        }
                        break;

                    case "toggleOverlay":
                        {
                            bool isEnabled = doc.RootElement.TryGetProperty("value", out var val) && val.GetBoolean();
                            OverlayManager.Instance.ToggleOverlay(isEnabled);
                            OverlayManager.Instance.UpdateSettings(config.OverlaySettings);
                            config.OverlaySettings.IsEnabled = isEnabled;
                            SaveConfig();
                        }
                        break;

                    case "toggleOverlayEditMode":
                        {
                            bool editMode = doc.RootElement.TryGetProperty("value", out var val) && val.GetBoolean();
                            OverlayManager.Instance.ToggleEditMode(editMode);
                            if (!editMode)
                            {
                                config.OverlaySettings.X = OverlayManager.Instance.CurrentPctX;
                                config.OverlaySettings.Y = OverlayManager.Instance.CurrentPctY;
                                SaveConfig();
                            }
                        }
                        break;

                    case "resetOverlayPosition":
                        {
                            OverlayManager.Instance.ResetPosition();
                            config.OverlaySettings.X = 1.0;
                            config.OverlaySettings.Y = 10.0;
                            SaveConfig();
                        }
                        break;

                    case "setThemeState":
                        {
                            string theme = doc.RootElement.GetProperty("value").GetString();
                            config.ActiveTheme = theme;
                            SaveConfig();
                            SendStateToWeb();
                            
                            if (IsAnimatedTheme(theme))
                            {
                                // Clear previous web themes persistence so the web interface themes do not remain
                                if (config.ActiveWebTheme != "web_cyber_clean" || config.ActiveCustomThemeJson != null)
                                {
                                    config.ActiveWebTheme = "web_cyber_clean";
                                    config.ActiveWebPalette = "default";
                                    config.ActiveCustomThemeJson = null;
                                    SaveConfig();
                                    
                                    if (webView?.CoreWebView2 != null)
                                    {
                                        webView.CoreWebView2.PostWebMessageAsJson(
                                            JsonSerializer.Serialize(new { type = "setDefaultThemeState" })
                                        );
                                    }
                                }
                            }
                        }
                        break;

                    case "switchWebTheme":
                        {
                            string newThemeId = doc.RootElement.GetProperty("themeId").GetString();
                            config.ActiveWebTheme = newThemeId;
                            SaveConfig();
                            SendStateToWeb();
                        }
                        break;

                    case "applyPalette":
                        {
                            string newThemeId = doc.RootElement.GetProperty("themeId").GetString();
                            string newPalette = doc.RootElement.GetProperty("palette").GetString();
                            config.ActiveWebTheme = newThemeId;
                            config.ActiveWebPalette = newPalette;

                            string classicThemes = @"[" +
                                @"{""id"":""classic-v07"",""isClassic"":true,""name"":""DraneDex Classic (v0.7)"",""black"":""#111111"",""titlebar"":""#1a1a1a"",""border"":""#2a2a2a"",""surface"":""#252525"",""surface_hover"":""#2e2e2e"",""primary"":""#ff3344"",""primary_muted"":""rgba(255,51,68,0.2)"",""accent_glow"":""rgba(255,51,68,0.5)"",""text_main"":""#f0f0f0"",""text_muted"":""#8a8a8a"",""crt_scanlines"":""rgba(0,0,0,0.02)"",""crt_vignette"":""rgba(0,0,0,0)"",""status_off"":""#333333"",""js_metric_value_shadow"":""none"",""js_gauge_glow"":""none""}," +
                                @"{""id"":""classic-v08"",""isClassic"":true,""name"":""DraneDex Classic (v0.8)"",""black"":""#0a0f1c"",""titlebar"":""#111827"",""border"":""rgba(239, 68, 68, 0.3)"",""surface"":""rgba(17, 24, 39, 0.6)"",""surface_hover"":""rgba(31, 41, 55, 0.8)"",""primary"":""#ef4444"",""primary_muted"":""rgba(239, 68, 68, 0.15)"",""accent_glow"":""rgba(239,68,68,0.3)"",""text_main"":""#e5e7eb"",""text_muted"":""#9ca3af"",""crt_scanlines"":""rgba(0,0,0,0.05)"",""crt_vignette"":""rgba(0,0,0,0)"",""status_off"":""#4b5563"",""js_metric_value_shadow"":""none"",""js_gauge_glow"":""0 2px 10px rgba(0,0,0,0.5)""}" +
                                @"]";

                            string payload = classicThemes
                                .Replace("`", "\\`")
                                .Replace("${", "\\${");

                            string palettesScript = $"window.themes = {payload};";

                            // Add on the fly
                            if (webView?.CoreWebView2 != null)
                            {
                                await webView.CoreWebView2.ExecuteScriptAsync(palettesScript);

                                webView.CoreWebView2.PostWebMessageAsJson(
                                    JsonSerializer.Serialize(new { type = "applyPalette", themeId = newThemeId, palette = newPalette })
                                );
                            }

                            SaveConfig();
                            SendStateToWeb();
                        }
                        break;

                    case "saveCustomThemeAndPersist":
                        {
                            string cssVars = doc.RootElement.GetProperty("cssVariables").GetString();
                            string name = doc.RootElement.GetProperty("customName").GetString();

                            config.ActiveCustomThemeJson = cssVars;

                            var list = new List<JsonElement>();
                            try
                            {
                                var docList = JsonDocument.Parse(config.CustomThemesListJson ?? "[]");
                                list.AddRange(docList.RootElement.EnumerateArray());
                            }
                            catch { }

                            if (cssVars != null)
                            {
                                var jsonObj = new Dictionary<string, object>();
                                if (list.Count > 0)
                                {
                                    var firstObj = JsonSerializer.Deserialize<Dictionary<string, object>>(list[0].GetRawText());
                                    foreach (var kvp in firstObj)
                                    {
                                        if (kvp.Key != "name" && kvp.Key != "id")
                                        {
                                            jsonObj[kvp.Key] = kvp.Value;
                                        }
                                    }
                                }

                                using JsonDocument cssDoc = JsonDocument.Parse(cssVars);
                                foreach (var prop in cssDoc.RootElement.EnumerateObject())
                                {
                                    string key = prop.Name.TrimStart('-');
                                    jsonObj[key] = prop.Value.GetString();
                                }

                                jsonObj["name"] = name;

                                int index = list.FindIndex(p =>
                                    p.TryGetProperty("name", out var n) &&
                                    (n.GetString() == name || n.GetString() == $"⭐ {name}")
                                );

                                if (index >= 0)
                                {
                                    jsonObj["id"] = $"custom-compat-{index}";
                                    list[index] = JsonDocument.Parse(JsonSerializer.Serialize(jsonObj)).RootElement;
                                }
                                else
                                {
                                    jsonObj["id"] = $"custom-compat-{list.Count}";
                                    list.Add(JsonDocument.Parse(JsonSerializer.Serialize(jsonObj)).RootElement);
                                }
                            }
                            config.CustomThemesListJson = JsonSerializer.Serialize(list);
                            SaveConfig();
                        }
                        break;

                    case "clearCustomTheme":
                        {
                            config.ActiveCustomThemeJson = null;
                            config.ActiveWebTheme = "web_cyber_clean";
                            config.ActiveWebPalette = "default";
                            if (webView?.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.PostWebMessageAsJson(
                                    JsonSerializer.Serialize(new { type = "setDefaultThemeState" })
                                );
                            }
                            SaveConfig();
                        }
                        break;

                    case "reApplyCustomTheme":
                        {
                            string cssVars = doc.RootElement.GetProperty("cssVariables").GetString();
                            int themeIndex = doc.RootElement.GetProperty("themeIndex").GetInt32();
                            string fullJson = doc.RootElement.GetProperty("fullThemeJson").GetString();

                            config.ActiveCustomThemeJson = cssVars;

                            var list = new List<JsonElement>();
                            try
                            {
                                var docList = JsonDocument.Parse(config.CustomThemesListJson ?? "[]");
                                list.AddRange(docList.RootElement.EnumerateArray());
                            }
                            catch { }

                            if (themeIndex >= 0 && themeIndex < list.Count)
                            {
                                try
                                {
                                    var newEntry = JsonDocument.Parse(fullJson).RootElement;
                                    list[themeIndex] = newEntry;
                                    config.CustomThemesListJson = JsonSerializer.Serialize(list);
                                }
                                catch { }
                            }

                            SaveConfig();
                        }
                        break;

                    case "deleteThemePersist":
                        {
                            string themeName = doc.RootElement.GetProperty("themeName").GetString();
                            var themesList = new List<JsonElement>();
                            try
                            {
                                var docList = JsonDocument.Parse(config.CustomThemesListJson ?? "[]");
                                themesList.AddRange(docList.RootElement.EnumerateArray());
                            }
                            catch { }

                            themesList.RemoveAll(th => th.TryGetProperty("name", out var n) && (n.GetString() == themeName || n.GetString() == $"⭐ {themeName}"));
                            config.CustomThemesListJson = JsonSerializer.Serialize(themesList);
                            config.ActiveCustomThemeJson = null;
                            SaveConfig();
                        }
                        break;

                    case "saveOnboarding":
                        {
                            string webTheme = doc.RootElement.GetProperty("webTheme").GetString();
                            string webPalette = doc.RootElement.GetProperty("webPalette").GetString();
                            bool isWallpaperEnabled = doc.RootElement.GetProperty("isWallpaperEnabled").GetBoolean();

                            config.ActiveWebTheme = webTheme;
                            config.ActiveWebPalette = webPalette;
                            config.CompletedFirstRun = true;

                            var rws = ((App)Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                            bool isAndroidClientConnected = rws != null && (rws.HasActiveBrowserClient() || rws.ConnectedBrowserClients > 0);
                            
                            if (isAndroidClientConnected)
                            {
                                config.CompletedAndroidFirstRun = true;
                            }

                            config.WallpaperEngineSettings.IsEnabled = isWallpaperEnabled;
                            if (!isWallpaperEnabled)
                            {
                                WallpaperManager.Instance.Stop();
                            }

                            SaveConfig();

                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.PostWebMessageAsJson(
                                    JsonSerializer.Serialize(new
                                    {
                                        type = "setTheme",
                                        webTheme = webTheme,
                                        palette = webPalette
                                    })
                                );
                                Task.Delay(1000).ContinueWith(_ => SendStateToWeb());
                            }
                        }
                        break;

                    case "runDiagnostics":
                        {
                            string diagScript = Path.Combine(AppContext.BaseDirectory, "CHECKDEBUG.ps1");
                            if (File.Exists(diagScript))
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "powershell.exe",
                                    Arguments = $"-ExecutionPolicy Bypass -File \"{diagScript}\"",
                                    UseShellExecute = true,
                                    Verb = "runas"
                                });
                            }
                        }
                        break;

                    case "generateDiagnosticLog":
                    {
                        string target = doc.RootElement.TryGetProperty("targetFolder", out var folderEl) ? (folderEl.GetString() ?? "") : "";
                        bool isNote5 = doc.RootElement.TryGetProperty("isNote5MeProtocol", out var note5El) && note5El.ValueKind == JsonValueKind.True;
                        if (string.IsNullOrEmpty(target))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "powershell.exe",
                                Arguments = $"-ExecutionPolicy Bypass -File \"{Path.Combine(AppContext.BaseDirectory, "CHECKDEBUG.ps1")}\"",
                                UseShellExecute = true,
                                Verb = "runas"
                            });
                        }
                        else
                        {
                            string logText = GenerateUnifiedDebugDumpText();
                            string archiveName = isNote5 ? "NOTE5-ME_EMERGENCY_DUMP" : "DraneDex_Dump";
                            MakaretuMulticastDnsService.SaveProZip(target, logText, archiveName);
                        }
                        break;
                    }

                    case "ConfigureTurboFirewall":
                    case "configureTurboFirewall":
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "powershell.exe",
                                Arguments = $"-ExecutionPolicy Bypass -File \"{Path.Combine(AppContext.BaseDirectory, "CHECKDEBUG.ps1")}\"",
                                UseShellExecute = true,
                                Verb = "runas"
                            });
                        }
                        break;

                    case "toggleAutoStart":
                        {
                            bool val = doc.RootElement.GetProperty("value").GetBoolean();
                            SetAutoStart(val);
                            config.AutoStart = val;
                            SaveConfig();
                            SendStateToWeb();
                        }
                        break;

                    case "disconnectNetwork":
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "control.exe",
                                Arguments = "ncpa.cpl",
                                UseShellExecute = true
                            });
                        }
                        break;

                    case "tvModeToggle":
                        {
                            bool isTv = doc.RootElement.GetProperty("value").GetBoolean();
                            config.IsTvModeActive = isTv;
                            config.PreferUdpTurbo = !isTv;
                            config.IsDockMode = isTv;
                            config.DockPreference = isTv ? "DOCK_TV" : "DOCK_PC";
                            config.IsAutoDockDetection = false;
                            if (config.DeviceConfigs.ContainsKey("default"))
                            {
                                if (isTv) config.DeviceConfigs["default"].PreferredHeight = "4K";
                                config.DeviceConfigs["default"].PreferFps60 = isTv;
                            }
                            SaveConfig();
                            _ = Task.Run(async () =>
                            {
                                using var http = new System.Net.Http.HttpClient();
                                await http.PostAsync(
                                    $"http://127.0.0.1:{this.config?.WebPort ?? 55101}/api/tv_mode",
                                    new System.Net.Http.StringContent(JsonSerializer.Serialize(new { isActive = isTv }))
                                );
                            });
                            SendStateToWeb();
                        }
                        break;

                    case "overlayReanchor":
                        OverlayManager.Instance.ReanchorOverlay();
                        break;

                    case "launchOverlay":
                        OverlayManager.Instance.LaunchAndInitialize(config.OverlaySettings);
                        break;

                    case "show-webview-tab":
                        {
                            bool isActive = doc.RootElement.GetProperty("value").GetBoolean();
                            if (isActive)
                            {
                                CreateAndInitializeWebView();
                            }
                            else
                            {
                                if (this.WindowState == WindowState.Minimized)
                                {
                                    DisposeWebView();
                                    GC.Collect();
                                }
                                else
                                {
                                    StartWebViewIdleTimer();
                                }
                            }
                        }
                        break;

                    case "claimAchievementTheme":
                        {
                            string themeId = doc.RootElement.GetProperty("themeId").GetString();
                            if (RateUsService.Instance.ClaimAchievementTheme(themeId))
                            {
                                config.RateUsClaimState = RateUsService.Instance.AchievementClaimedSku;
                                SaveConfig();
                                ShowAchievementToast();

                                Task.Delay(3000).ContinueWith(_ =>
                                {
                                    Dispatcher.Invoke(() => ShowRateUsDialog());
                                });
                            }
                        }
                        break;

                    case "rateUsToast":
                        ShowRateUsDialog();
                        break;

                    case "openSupportDirect":
                        {
                            string supportUrl = GetSupportUrlForLanguage(this.config?.Language);
                            Process.Start(new ProcessStartInfo { FileName = supportUrl, UseShellExecute = true });
                        }
                        break;

                    case "openStore":
                    case "rateUs":
                        {
                            string providerUrl;
                            string providerReview;

                            if (this.config?.CurrentProvider == "Google_Play")
                            {
                                providerUrl = "https://play.google.com/store/apps/details?id=com.dranorix.norleria";
                                providerReview = "https://play.google.com/store/apps/details?id=com.dranorix.norleria";
                            }
                            else if (this.config?.CurrentProvider == "Galaxy_Store")
                            {
                                providerUrl = "https://galaxystore.samsung.com/detail/com.dranorix.norleria";
                                providerReview = "https://galaxystore.samsung.com/detail/com.dranorix.norleria";
                            }
                            else
                            {
                                // Default fallback: Microsoft Store search
                                providerUrl = "ms-windows-store://search/?query=DraneDex";
                                providerReview = "ms-windows-store://review/?ProductId=9p594c9wvm6n";
                            }

                            string actionToOpen = doc.RootElement.TryGetProperty("action", out var actionEl) ? actionEl.GetString() : "store";
                            if (actionToOpen == "rateUs")
                            {
                                Process.Start(new ProcessStartInfo { FileName = providerReview, UseShellExecute = true });
                            }
                            else
                            {
                                Process.Start(new ProcessStartInfo { FileName = providerUrl, UseShellExecute = true });
                            }
                        }
                        break;

                    case "buyProNoCoupon":
                        {
                            bool isBr = false;
                            try
                            {
                                isBr = string.Equals(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName, "BR", StringComparison.OrdinalIgnoreCase);
                            }
                            catch
                            {
                                isBr = string.Equals(System.Globalization.CultureInfo.CurrentUICulture.Name, "pt-BR", StringComparison.OrdinalIgnoreCase);
                            }

                            string brStore = "https://www.microsoft.com/pt-br/p/dranedex-tycoon/9p0dg1jkh3rd?activetab=pivot:overviewtab";
                            string intlStore = "https://www.microsoft.com/en-us/p/dranedex-tycoon/9p0dg1jkh3rd?activetab=pivot:overviewtab";

                            try
                            {
                                Process.Start(new ProcessStartInfo { FileName = "ms-windows-store://pdp/?ProductId=9P0DG1JKH3RD", UseShellExecute = true });
                            }
                            catch
                            {
                                try
                                {
                                    Process.Start(new ProcessStartInfo { FileName = (isBr ? brStore : intlStore), UseShellExecute = true });
                                }
                                catch
                                {
                                    Process.Start(new ProcessStartInfo { FileName = "https://www.microsoft.com/store/productId/9p0dg1jkh3rd", UseShellExecute = true });
                                }
                            }
                        }
                        break;

                    case "buyPro":
                    case "BuyPro":
                        {
                            string sub = doc.RootElement.TryGetProperty("subscription", out var subEl) ? subEl.GetString() : "";
                            string promo = doc.RootElement.TryGetProperty("promocode", out var promoEl) ? promoEl.GetString() : "";

                            OpenPurchaseBrowser(sub, promo);
                        }
                        break;

                    case "setFreeSku":
                        {
                            if (App.Current is App appInstance)
                            {
                                var client = appInstance.ServiceProvider?.GetService<LicenseApiClient>();
                                if (client != null)
                                {
                                    string newSku = doc.RootElement.GetProperty("value").GetString();
                                    _ = client.SetFreeSkuAsync(newSku);
                                }
                            }
                        }
                        break;

                    case "redeemCoupon":
                    case "RedeemCoupon":
                        string rawCode = doc.RootElement.GetProperty("code").GetString();
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            string finalProSku = LicenseManager.Instance.WeeklyFreeSku;
                            using (var client = new System.Net.Http.HttpClient())
                            {
                                client.Timeout = TimeSpan.FromSeconds(12);
                                try
                                {
                                    string jsonString = JsonSerializer.Serialize(new { code = rawCode });
                                    var res = await client.PostAsync("https://codes.quadarel.example/api/login",
                                        new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json"));

                                    if (!res.IsSuccessStatusCode && rawCode != rawCode.ToUpper())
                                    {
                                        string jsonUpper = JsonSerializer.Serialize(new { code = rawCode.ToUpper() });
                                        res = await client.PostAsync("https://codes.quadarel.example/api/login",
                                            new StringContent(jsonUpper, System.Text.Encoding.UTF8, "application/json"));
                                    }

                                    string resContent = await res.Content.ReadAsStringAsync();

                                    if (res.IsSuccessStatusCode)
                                    {
                                        using var resDoc = JsonDocument.Parse(resContent);
                                        if (resDoc.RootElement.TryGetProperty("bearer_token", out var tokenEl))
                                        {
                                            string token = tokenEl.GetString();
                                            string validSkuRaw = null;

                                            var entSub = resDoc.RootElement.TryGetProperty("sub", out var subProp) && subProp.ValueKind == JsonValueKind.String ? subProp.GetString() : null;
                                            var entPro = resDoc.RootElement.TryGetProperty("pro", out var proProp) && proProp.ValueKind == JsonValueKind.String ? proProp.GetString() : null;
                                            var name = resDoc.RootElement.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String ? nameProp.GetString() : null;

                                            if (!string.IsNullOrEmpty(entPro))
                                                validSkuRaw = entPro;
                                            else if (!string.IsNullOrEmpty(entSub))
                                                validSkuRaw = entSub;
                                            else if (!string.IsNullOrEmpty(name))
                                                validSkuRaw = name;

                                            if (string.IsNullOrEmpty(validSkuRaw))
                                                validSkuRaw = "dranedex_pro";

                                            finalProSku = (validSkuRaw == "pro" || validSkuRaw == "premium" || validSkuRaw.ToLower().Contains("pro"))
                                                          ? "dranedex_pro" : "dranedex_sentinel";

                                            await LicenseManager.Instance.FetchRemoteUnlocksAsync();
                                            bool isCurrentlyActive = LicenseManager.Instance.IsPro;
                                            
                                            string finalMessage = isCurrentlyActive
                                                ? $"License activated successfully within the 30-day period! SKU: {finalProSku}"
                                                : "The code expired. The next premium period was activated successfully.";


                                            Dispatcher.Invoke(() =>
                                            {
                                                webView.CoreWebView2.PostWebMessageAsJson(
                                                    JsonSerializer.Serialize(new { type = "showRedeemSuccess", message = finalMessage, productType = finalProSku, token = token })
                                                );
                                                SendStateToWeb();
                                            });
                                        }
                                    }
                                    else
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            webView.CoreWebView2.PostWebMessageAsJson(
                                                JsonSerializer.Serialize(new { type = "promoRedeemError", message = "Invalid Code. Please check and try again." })
                                            );
                                        });
                                    }
                                }
                                catch (Exception)
                                {
                                    Dispatcher.Invoke(() =>
                                    {
                                        webView.CoreWebView2.PostWebMessageAsJson(
                                            JsonSerializer.Serialize(new { type = "promoRedeemError", message = "No Internet connection. Please try again." })
                                        );
                                    });
                                }
                            }
                        });
                        break;

                    case "setLanguage":
                        string langCode = doc.RootElement.GetProperty("language").GetString();
                        config.Language = langCode;
                        SaveConfig();
                        UpdateTrayMenuLanguage(langCode);
                        SendStateToWeb();
                        break;

                    case "launchWindowsUpdate":
                        Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
                        break;

                    case "rebootPC":
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "shutdown.exe",
                            Arguments = "/r /t 0",
                            UseShellExecute = true,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                        break;

                    case "openQuadarelSupport":
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "https://quadarel.example/registros/?view=login",
                                UseShellExecute = true
                            });
                        }
                        catch (Exception eOpen)
                        {
                            System.Windows.MessageBox.Show("Falha ao tentar abrir o navegador: " + eOpen.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                        break;

                    case "showRateUsAchievement":
                        ShowAchievementModal();
                        break;

                    case "previewUpdateDialog":
                        {
                            if (doc.RootElement.TryGetProperty("version", out var versionEl) &&
                                doc.RootElement.TryGetProperty("title", out var titleEl) &&
                                doc.RootElement.TryGetProperty("downloadEHash", out var hashEl))
                            {
                                string sourceType = doc.RootElement.TryGetProperty("sourceType", out var stEl) && stEl.ValueKind == JsonValueKind.String ? stEl.GetString() ?? "ms_store" : "ms_store";
                                string storeUrl = doc.RootElement.TryGetProperty("storeUrl", out var surlEl) && surlEl.ValueKind == JsonValueKind.String ? surlEl.GetString() ?? "" : "";
                                string releaseUrl = doc.RootElement.TryGetProperty("releaseUrl", out var rurlEl) && rurlEl.ValueKind == JsonValueKind.String ? rurlEl.GetString() ?? "" : "";
                                string minSupportedVersion = doc.RootElement.TryGetProperty("minSupportedVersion", out var minEl) && minEl.ValueKind == JsonValueKind.String ? minEl.GetString() ?? "0.0" : "0.0";

                                UpdateCheckService.Instance.Initialize(
                                    versionEl.GetString()!,
                                    titleEl.GetString()!,
                                    doc.RootElement.TryGetProperty("body", out var bodyEl) ? bodyEl.GetString() : "",
                                    hashEl.GetString()!,
                                    doc.RootElement.TryGetProperty("isMandatory", out var manEl) && manEl.GetBoolean(),
                                    doc.RootElement.TryGetProperty("destinationPath", out var destEl) ? destEl.GetString() : "",
                                    doc.RootElement.TryGetProperty("executableName", out var exeEl) ? exeEl.GetString() : "",
                                    sourceType,
                                    storeUrl,
                                    releaseUrl,
                                    minSupportedVersion);
                                UpdateCheckService.Instance.ShowUpdateOnDesktop();
                            }
                        }
                        break;

                    case "applyCloudTheme":
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                string html = doc.RootElement.GetProperty("html").GetString();
                                int delayMs = doc.RootElement.TryGetProperty("delay", out var delayEl) ? delayEl.GetInt32() : 2500;

                                string[] parts = html.Split(new[] { "<!-- CSS_HTML_BOUNDARY -->" }, StringSplitOptions.None);
                                if (parts.Length < 2) return;
                                string cssContent = parts[0];
                                string htmlContent = parts.Length > 1 ? parts[1] : "";

                                string htmlEscaped = JsonSerializer.Serialize(htmlContent);

                                string tempPath = Path.Combine(Path.GetTempPath(), "DraneDex_cloud_theme.css");
                                try
                                {
                                    File.WriteAllText(tempPath, cssContent, System.Text.UTF8Encoding.UTF8);
                                }
                                catch { }

                                string regStr = @"let cloudWebTracker=0;const cloudWebInt=setInterval(()=>{if(cloudWebTracker++>15){clearInterval(cloudWebInt);return;}const themeSel=document.getElementById('active-theme-select');if(themeSel){let cloudOpt=document.getElementById('cloud-remote-opt');if(!cloudOpt){cloudOpt=document.createElement('option');cloudOpt.id='cloud-remote-opt';cloudOpt.value='theme_cloud_live';cloudOpt.textContent='🔥 CLOUD LIVE DESIGN';}themeSel.appendChild(cloudOpt);if(themeSel.value==='theme_cloud_live'){const tem=document.getElementById('cloud-theme-container');if(tem){document.getElementById('web-classic-only-controls').classList.add('hidden');document.getElementById('web-palette-driver-container').classList.add('hidden');tem.classList.remove('hidden');const r=document.createElement('div');r.innerHTML=" + htmlEscaped + @";a.syncWeb(document.documentElement.classList.contains('light'));}requestAnimationFrame(()=>{window.dispatchEvent(new Event('cloudthemeready'));});}}},250);";

                                string safePath = tempPath.Replace(@"\", @"\\");
                                string js = $@"(()=>{{const z=document.createElement('link');z.rel='stylesheet';z.id='cloud-active-stylesheet';z.href='file:///{safePath}?v='+Date.now();document.head.appendChild(z);z.onload=()=>{{ {regStr} }};z.onerror=()=>{{ {regStr} }};}})();";
                                _ = webView.CoreWebView2.ExecuteScriptAsync(js);
                            });
                        }
                        break;

                    case "launchNvidiaSettings":
                        {
                            string nvPath = doc.RootElement.TryGetProperty("nvidiaPath", out var pEl) ? pEl.GetString() : @"C:\Program Files\NVIDIA Corporation\Control Panel Client\nvcplui.exe";
                            // A path from the message is launched only inside NVIDIA's own folder.
                            if (!string.IsNullOrEmpty(nvPath) && System.IO.Path.GetFullPath(nvPath).StartsWith(@"C:\Program Files\NVIDIA Corporation\", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(nvPath))
                            {
                                Process.Start(new ProcessStartInfo { FileName = nvPath, UseShellExecute = true });
                            }
                            else
                            {
                                try { Process.Start(new ProcessStartInfo { FileName = "nvidia-settings", UseShellExecute = true }); }
                                catch { }
                            }
                        }
                        break;

                    case "saveRatingData":
                        {
                            bool hasRatedStore = doc.RootElement.GetProperty("hasRatedStore").GetBoolean();
                            string feedback = doc.RootElement.TryGetProperty("feedback", out var feedbackEl) ? feedbackEl.GetString() : "";

                            config.RateUsState.HasRatedStore = hasRatedStore;
                            config.RateUsState.Feedback = feedback;
                            config.ShowRateUsPopup = false;

                            SaveConfig();
                            if (hasRatedStore) RateUsService.Instance.SetRatedStore();
                            if (!string.IsNullOrEmpty(feedback)) RateUsService.Instance.SetSentSupportFeedback();
                            SendStateToWeb();
                        }
                        break;

                    case "openUsbConnectionMap":
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Path.Combine(AppContext.BaseDirectory, "USB_CONNECTION_MAP.md"),
                            UseShellExecute = true
                        });
                        break;

                    case "updateBackground":
                        {
                            string script = doc.RootElement.GetProperty("script").GetString();
                            string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates", "update_2_0.ps1");
                            string updatesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates");
                            if (!Directory.Exists(updatesDir)) Directory.CreateDirectory(updatesDir);
                            File.WriteAllText(scriptPath, script, System.Text.UTF8Encoding.UTF8);
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "powershell.exe",
                                Arguments = $"-ExecutionPolicy Bypass -File \"{scriptPath}\" -Wait",
                                UseShellExecute = true,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            });
                        }
                        break;

                    case "KillAndRestartServer":
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "taskkill.exe",
                                // Every other instance is killed; this one ends itself once the new one is started.
                                Arguments = $"/F /IM BrinoRio.exe /T /FI \"PID ne {Environment.ProcessId}\"",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            });
                            
                            await Task.Delay(750);
                            
                            string exePath = System.IO.Path.Combine(AppContext.BaseDirectory, "BrinoRio.exe");
                            if (!System.IO.File.Exists(exePath))
                            {
                                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                                exePath = System.IO.Path.Combine(localAppData, "BrinoRio", "BrinoRio.exe");
                            }
                            if (!System.IO.File.Exists(exePath))
                            {
                                exePath = @"C:\Users\devuser\.gemini\antigravity\scratch\DraneDex_Server_Native\BrinoRio\bin\Release\net8.0-windows10.0.19041.0\win-x64\BrinoRio.exe";
                            }
                            
                            if (System.IO.File.Exists(exePath))
                            {
                                var psi = new ProcessStartInfo
                                {
                                    FileName = exePath,
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory
                                };
                                Process.Start(psi);
                            }
                            else
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = exePath,
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    WorkingDirectory = AppContext.BaseDirectory
                                });
                            }
                            TerminateApplication();
                        }
                        break;

                    case "fixDesktopShortcut":
                        {
                            try
                            {
                                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                                string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                                string installedExe = System.IO.Path.Combine(folder, "BrinoRio", "BrinoRio.exe");

                                if (!string.IsNullOrEmpty(exePath) &&
                                    exePath.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) < 0 &&
                                    exePath.IndexOf("PowerShell_ise.exe", StringComparison.OrdinalIgnoreCase) < 0 &&
                                    !string.Equals(System.IO.Path.GetFullPath(exePath), System.IO.Path.GetFullPath(installedExe), StringComparison.OrdinalIgnoreCase))
                                {
                                    System.IO.File.Copy(exePath, installedExe, true);
                                }

                                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                                string shortcutPath = System.IO.Path.Combine(desktopDir, "DraneDex Server.lnk");
                                string vbsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DraneDexShortcutFixer.vbs");

                                if (System.IO.File.Exists(shortcutPath))
                                {
                                    try { System.IO.File.Delete(shortcutPath); } catch { }
                                }

                                string vbsContent = $@"
Set WshShell = CreateObject(""WScript.Shell"")
Set oLink = WshShell.CreateShortcut(""{shortcutPath}"")
oLink.TargetPath = ""{installedExe}""
oLink.WorkingDirectory = ""{System.IO.Path.GetDirectoryName(installedExe)}""
oLink.Description = ""DraneDex Server""
oLink.Arguments = ""/userBackground""

Dim iconPath
iconPath = ""{System.IO.Path.Combine(System.IO.Path.GetDirectoryName(installedExe), "logow_v3_Um7_icon.ico")}""
If Not (WshShell.FileExists(iconPath)) Then
    iconPath = ""{installedExe},0""
End If
oLink.IconLocation = iconPath
oLink.Save
";
                                System.IO.File.WriteAllText(vbsPath, vbsContent, System.Text.Encoding.Unicode);

                                var psi = new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = "wscript.exe",
                                    Arguments = $"\"{vbsPath}\"",
                                    UseShellExecute = true,
                                    Verb = "runas",
                                    CreateNoWindow = true,
                                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                                };

                                var proc = System.Diagnostics.Process.Start(psi);
                                if (proc != null)
                                {
                                    proc.WaitForExit(3000);
                                }

                                try { if (System.IO.File.Exists(vbsPath)) System.IO.File.Delete(vbsPath); } catch { }
                            }
                            catch { }
                        }
                        break;

                    case "copyDiagnosticToClipboard":
                        {
                            string reportText = GenerateUnifiedDebugDumpText();
                            this.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    System.Windows.Clipboard.SetText(reportText);
                                }
                                catch (Exception ex)
                                {
                                    System.Windows.MessageBox.Show("Could not copy to clipboard: " + ex.Message, "Copy Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                }
                            });
                        }
                        break;

                    case "testStoreGameError":
                        {
                            string hwRaw = doc.RootElement.TryGetProperty("hardwareRaw", out var hwEl) && hwEl.ValueKind == JsonValueKind.String ? hwEl.GetString() ?? "" : "";
                            string subId = doc.RootElement.TryGetProperty("subId", out var subEl) && subEl.ValueKind == JsonValueKind.String ? subEl.GetString() ?? "" : "";
                            string report = StoreGameValidator.GenerateHardwareVerificationReport(hwRaw, subId);
                            this.Dispatcher.Invoke(() =>
                            {
                                System.Windows.MessageBox.Show(report, "Verificação de Hardware & Diagnóstico", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                            });
                        }
                        break;

                    case "submitTurboGameForward":
                        {
                            try
                            {
                                string subId = doc.RootElement.TryGetProperty("subId", out var subEl) && subEl.ValueKind == JsonValueKind.String ? subEl.GetString() ?? "" : "";
                                string email = doc.RootElement.TryGetProperty("email", out var emailEl) && emailEl.ValueKind == JsonValueKind.String ? emailEl.GetString() ?? "" : "";
                                string whatsapp = doc.RootElement.TryGetProperty("whatsapp", out var phoneEl) && phoneEl.ValueKind == JsonValueKind.String ? phoneEl.GetString() ?? "" : "";
                                bool hardwareTested = doc.RootElement.TryGetProperty("hardwareTested", out var testEl) && testEl.ValueKind == JsonValueKind.True;
                                string hardwareRaw = doc.RootElement.TryGetProperty("hardwareRaw", out var hwEl) && hwEl.ValueKind == JsonValueKind.String ? hwEl.GetString() ?? "" : "";

                                _ = Task.Run(async () =>
                                {
                                    await StoreGameValidator.ForwardSubmissionToQuadaRelAsync(subId, email, whatsapp, hardwareTested, hardwareRaw);
                                });

                                // Save to local config
                                config.IsTurboGameSubscriber = true;
                                config.TurboGameSubId = subId;
                                config.TurboGameEmail = email;
                                config.TurboGameWhatsApp = whatsapp;
                                SaveConfig();

                                // Show styled success message box
                                this.Dispatcher.Invoke(() =>
                                {
                                    System.Windows.MessageBox.Show("Subscription submitted successfully! QuadaRel Software will automatically update your License Key on your subscriber dashboard within 12 hours.", "Submission Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                                    SendStateToWeb();
                                });
                            }
                            catch (Exception ex)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    System.Windows.MessageBox.Show("Submission failed: " + ex.Message, "Submission Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                });
                            }
                        }
                        break;

                    case "cancelTurboGameSubscription":
                        {
                            try
                            {
                                config.IsTurboGameSubscriber = false;
                                config.TurboGameSubId = "";
                                config.TurboGameEmail = "";
                                config.TurboGameWhatsApp = "";
                                SaveConfig();

                                this.Dispatcher.Invoke(() =>
                                {
                                    System.Windows.MessageBox.Show("Your DraneDex Turbo Game subscription parameters have been removed from this device.", "Subscription Cancelled", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                                    SendStateToWeb();
                                });
                            }
                            catch { }
                        }
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the wallpaper fields of a panel message to config.WallpaperEngineSettings and saves
        /// the config; a missing field takes its default.
        /// </summary>
        private Task ProcessSaveWallpaperSettingsAsync(JsonElement root)
        {
            config.WallpaperEngineSettings.IsEnabled = root.TryGetProperty("isEnabled", out var enEl) && enEl.GetBoolean();
            config.WallpaperEngineSettings.ActiveTheme = root.TryGetProperty("themeName", out var thEl) ? thEl.GetString() : "wallpaper_v5";
            config.WallpaperEngineSettings.Resolution = root.TryGetProperty("res", out var rEl2) ? rEl2.GetString() : "1080p";
            config.WallpaperEngineSettings.MultiMonitorMode = root.TryGetProperty("multiMonitorMode", out var mmEl2) ? mmEl2.GetString() : "same";
            config.WallpaperEngineSettings.TargetMonitor = root.TryGetProperty("targetMonitor", out var tmEl2) ? tmEl2.GetInt32() : 0;
            config.WallpaperEngineSettings.SensorScale = root.TryGetProperty("sensorScale", out var ssEl2) ? ssEl2.GetInt32() : 8;
            config.WallpaperEngineSettings.SensorPosition = root.TryGetProperty("position", out var posEl2) ? posEl2.GetString() : "tr";

            SaveConfig();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The same test previewWallpaper and confirmWallpaper make inline: an explicit isPreviewing
        /// flag, or a themeName other than the live one, asks for the animation preview.
        /// </summary>
        private static bool IsAnimationPreviewRequested(JsonDocument doc, string activeTheme)
        {
            bool isPreviewing = doc.RootElement.TryGetProperty("isPreviewing", out var prevEl) && prevEl.GetBoolean();
            return isPreviewing || (doc.RootElement.TryGetProperty("themeName", out var tEl) && tEl.GetString() != activeTheme);
        }

        /// <summary>
        /// "Live" is this program's word for animated (the tray's live wallpaper is the animated
        /// one), as in theme_cloud_live, which replaces the panel's own web theme controls.
        /// </summary>
        private static bool IsAnimatedTheme(string theme)
        {
            return theme != null && theme.EndsWith("_live", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One text for support: the state the panel shows, as indented JSON, followed by the most
        /// recent telemetry log lines.
        /// </summary>
        private string GenerateUnifiedDebugDumpText()
        {
            var services = ((App)Application.Current)?.ServiceProvider;
            var guiState = services?.GetService<GuiStateService>();
            var rws = services?.GetService<RawWebSocketManager>();
            var dump = new
            {
                app = appName,
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                generatedAt = DateTime.Now.ToString("O"),
                os = Environment.OSVersion.VersionString,
                isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),
                isFirewallOk = services?.GetService<SystemDiagnostics>()?.FirewallOk,
                isIntelCpu = _cachedIsIntelCpu,
                isPawnIoInstalled = _cachedPawnIoInstalled,
                isRebootRequired = _cachedRebootRequired,
                isUsbDetected = _cachedUsbDetected,
                monitorState = guiState?.MonitorState,
                cpuTemp = guiState?.CpuTemp,
                fps = guiState?.Fps,
                gameName = guiState?.GameName,
                mobileClients = rws?.ConnectedMobileClients,
                browserClients = rws?.ConnectedBrowserClients,
                connectedIps = rws?.GetConnectedIps(),
                language = config?.Language
            };
            return JsonSerializer.Serialize(dump, new JsonSerializerOptions { WriteIndented = true })
                + Environment.NewLine + string.Join(Environment.NewLine, TelemetryLogger.GetRecentLogs(100));
        }

        private static string GetSupportUrlForLanguage(string? lang)
        {
            string code = string.IsNullOrWhiteSpace(lang) ? DetectSystemLanguage() : lang.ToLowerInvariant();
            return "https://quadarel.example/support/?lang=" + Uri.EscapeDataString(code);
        }

        /// <summary>
        /// The web checkout, for a purchase with a subscription plan or a promo code (the Store page
        /// takes neither); with no plan it sells PRO.
        /// </summary>
        private void OpenPurchaseBrowser(string subscription, string promocode)
        {
            string product = string.IsNullOrEmpty(subscription) ? MicrosoftStoreManager.ProInAppOfferToken : subscription;
            string url = "https://quadarel.example/checkout/?product=" + Uri.EscapeDataString(product);
            if (!string.IsNullOrEmpty(promocode)) url += "&promocode=" + Uri.EscapeDataString(promocode);
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void ShowAchievementToast()
        {
            try
            {
                string lang = DetectSystemLanguage();
                try
                {
                    string configPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrinoRio", "config.json");
                    if (File.Exists(configPath))
                    {
                        using var docJson = JsonDocument.Parse(File.ReadAllText(configPath));
                        if (docJson.RootElement.TryGetProperty("Language", out var langProp))
                        {
                            lang = langProp.GetString() ?? DetectSystemLanguage();
                        }
                    }
                }
                catch { }

                string title, message, btnText;
                switch (lang.ToLowerInvariant())
                {
                    case "en":
                        title = "🏆 Achievement Unlocked: First Gaming Session!";
                        message = "Congratulations! Pick 1 free permanent theme from Forge Collection.";
                        btnText = "Claim Theme Now";
                        break;
                    case "es":
                        title = "🏆 ¡Logro Desbloqueado: Primera Sesión!";
                        message = "¡Felicidades! Elige 1 tema gratis permanente de Forge Collection.";
                        btnText = "Reclamar Tema Ahora";
                        break;
                    case "fr":
                        title = "🏆 Succès Déverrouillé : Première Session !";
                        message = "Félicitations ! Choisissez 1 thème gratuit permanent de la Forge Collection.";
                        btnText = "Choisir mon Thème";
                        break;
                    case "pl":
                        title = "🏆 Osiągnięcie Odblokowane: Pierwsza Sesja!";
                        message = "Gratulacje! Wybierz 1 darmowy stały motyw z Forge Collection.";
                        btnText = "Odbierz Motyw Teraz";
                        break;
                    case "ru":
                        title = "🏆 Достижение разблокировано: Первая сессия!";
                        message = "Поздравляем! Выберите 1 постоянную бесплатную тему из Forge Collection.";
                        btnText = "Забрать тему сейчас";
                        break;
                    default:
                        title = "🏆 Conquista Desbloqueada: Primeira Sessão Gamer!";
                        message = "Parabéns! Escolha 1 tema gratuito permanente da Forge Collection.";
                        btnText = "Resgatar Tema Agora";
                        break;
                }

                // Reverte para o padrão nativo do Windows Action Center
                new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                    .AddText(title)
                    .AddText(message)
                    .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                        .SetContent(btnText)
                        .SetBackgroundActivation())
                    .Show();
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                        $"[Toast Achievement Error] {DateTime.Now}: {ex}\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows a native toast asking the user to rate the app.
        /// </summary>
        public void ShowRateUsDialog()
        {
            Application.Current.Dispatcher.Invoke(async () =>
            {
                string lang = DetectSystemLanguage();
                try
                {
                    string configPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrinoRio", "config.json");
                    if (File.Exists(configPath))
                    {
                        using var docJson = JsonDocument.Parse(File.ReadAllText(configPath));
                        if (docJson.RootElement.TryGetProperty("Language", out var langProp))
                        {
                            lang = langProp.GetString() ?? DetectSystemLanguage();
                        }
                    }
                }
                catch { }

                string title, body, btnRate;
                switch (lang.ToLowerInvariant())
                {
                    case "en":
                        title = "⭐ Enjoying DraneDex?";
                        body = "Rate DraneDex on the Microsoft Store!";
                        btnRate = "Rate on Microsoft Store";
                        break;
                    case "es":
                        title = "⭐ ¿Te gusta DraneDex?";
                        body = "¡Valora DraneDex en la Microsoft Store!";
                        btnRate = "Valorar en Microsoft Store";
                        break;
                    case "fr":
                        title = "⭐ Vous aimez DraneDex ?";
                        body = "Évaluez DraneDex sur le Microsoft Store !";
                        btnRate = "Évaluer sur le Microsoft Store";
                        break;
                    case "pl":
                        title = "⭐ Podoba Ci się DraneDex?";
                        body = "Oceń DraneDex w Microsoft Store!";
                        btnRate = "Oceń w Microsoft Store";
                        break;
                    case "ru":
                        title = "⭐ Нравится DraneDex?";
                        body = "Оцените DraneDex в Microsoft Store!";
                        btnRate = "Оценить в Microsoft Store";
                        break;
                    default:
                        title = "⭐ Curtiu o DraneDex?";
                        body = "Avalie o DraneDex na Microsoft Store!";
                        btnRate = "Avaliar na Microsoft Store";
                        break;
                }

                new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                    .AddText(title)
                    .AddText(body)
                    .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                        .SetContent(btnRate)
                        .SetProtocolActivation(new Uri("ms-windows-store://review/?ProductId=9p594c9wvm6n")))
                    .Show();
            });
        }

        private void ShowRateUsToast()
        {
            try
            {
                string lang = DetectSystemLanguage();
                try
                {
                    string configPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrinoRio", "config.json");
                    if (File.Exists(configPath))
                    {
                        using var docJson = JsonDocument.Parse(File.ReadAllText(configPath));
                        if (docJson.RootElement.TryGetProperty("Language", out var langProp))
                        {
                            lang = langProp.GetString() ?? DetectSystemLanguage();
                        }
                    }
                }
                catch { }

                string title, body, btnRate;
                switch (lang.ToLowerInvariant())
                {
                    case "en":
                        title = "⭐ Enjoying DraneDex?";
                        body = "Rate DraneDex on the Microsoft Store!";
                        btnRate = "Rate on Microsoft Store";
                        break;
                    case "es":
                        title = "⭐ ¿Te gusta DraneDex?";
                        body = "¡Valora DraneDex en la Microsoft Store!";
                        btnRate = "Valorar en Microsoft Store";
                        break;
                    case "fr":
                        title = "⭐ Vous aimez DraneDex ?";
                        body = "Évaluez DraneDex sur le Microsoft Store !";
                        btnRate = "Évaluer sur le Microsoft Store";
                        break;
                    case "pl":
                        title = "⭐ Podoba Ci się DraneDex?";
                        body = "Oceń DraneDex w Microsoft Store!";
                        btnRate = "Oceń w Microsoft Store";
                        break;
                    case "ru":
                        title = "⭐ Нравится DraneDex?";
                        body = "Оцените DraneDex в Microsoft Store!";
                        btnRate = "Оценить в Microsoft Store";
                        break;
                    default:
                        title = "⭐ Curtiu o DraneDex?";
                        body = "Avalie o DraneDex na Microsoft Store!";
                        btnRate = "Avaliar na Microsoft Store";
                        break;
                }

                var reviewUri = new Uri("ms-windows-store://review/?ProductId=9p594c9wvm6n");
                new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                    .AddText(title)
                    .AddText(body)
                    .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                        .SetContent(btnRate)
                        .SetProtocolActivation(reviewUri))
                    .Show();
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                        $"[Toast RateUs Error] {DateTime.Now}: {ex}\n");
                }
                catch { }
            }
        }

        private void DisposeWebView()
        {
            if (webView != null)
            {
                if (base.Content is System.Windows.Controls.Grid mainGrid)
                {
                    mainGrid.Children.Remove(webView);
                }

                try
                {
                    if (webView.CoreWebView2 != null)
                    {
                        try { webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived; } catch { }
                        try { webView.CoreWebView2.WebMessageReceived -= WebView_WebMessageReceived; } catch { }
                        try { webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted; } catch { }
                        try { webView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested; } catch { }
                        try { webView.CoreWebView2.Stop(); } catch { }
                    }
                }
                catch { }

                try
                {
                    webView.Dispose();
                }
                catch { }
                try
                {
                    GC.SuppressFinalize(webView);
                }
                catch { }

                webView = null;
            }
        }

        private void StartWebViewIdleTimer()
        {
            if (_webViewIdleTimer == null)
            {
                _webViewIdleTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(2)
                };
                _webViewIdleTimer.Tick += WebViewIdleTimer_Tick;
            }
            _webViewIdleTimer.Stop();
            _webViewIdleTimer.Start();
        }

        private void WebViewIdleTimer_Tick(object? sender, EventArgs e)
        {
            _webViewIdleTimer.Stop();
            DisposeWebView();
            GC.Collect();
        }

        private void RestoreWindow()
        {
            if (_webViewIdleTimer != null)
            {
                _webViewIdleTimer.Stop();
            }
            this.ShowInTaskbar = true;
            this.Show();
            this.WindowState = WindowState.Maximized;
            this.Activate();
            
            CreateAndInitializeWebView();

            try
            {
                this.UpdateLayout();
                if (this.Content is System.Windows.Controls.Grid g)
                {
                    g.UpdateLayout();
                }
                webView?.InvalidateVisual();
            }
            catch { }
        }

        private void Window_StateChanged(object? sender, EventArgs e)
        {
            try
            {
                if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized)
                {
                    this.UpdateLayout();
                    if (this.Content is System.Windows.Controls.Grid g)
                    {
                        g.UpdateLayout();
                    }
                    webView?.InvalidateVisual();
                }
            }
            catch { }
        }
    }
}
