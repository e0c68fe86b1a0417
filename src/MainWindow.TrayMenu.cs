/*
 * Builds the window's tray icon and context menu in code, hooks the window's close, resize and
 * state events, and turns tray clicks into local actions or WebSocket commands. Several methods
 * report results to the embedded WebView2 page as JSON web messages: update checks, store license
 * and review results, system-fix state and achievement rewards. They share the config object, the
 * webView control and the flags _isExiting and _pendingAchievementReward with the rest of the
 * class. Work that touches the WebView or saves config is marshalled onto the UI thread through
 * the dispatcher. The menu items only get visible labels once UpdateTrayMenuLanguage has run after
 * InitializeComponent.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using BrinoRio.Core.Bootstrap;
using BrinoRio.Services;
using BrinoRio.Core.Transport;
using H.NotifyIcon;
using Microsoft.Extensions.DependencyInjection;

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using BrinoRio.Core.Services;
using BrinoRio.Core.Diagnostics;
using BrinoRio.Core.Providers;
using BrinoRio.Core;

namespace BrinoRio
{
    public partial class MainWindow : Window
    {
        private static readonly bool _cachedIsIntelCpu = PawnIoInstaller.IsIntelCpu();
        private static DateTime _lastBrowserLaunchTime = DateTime.MinValue;

        // What the markup compiler would generate for MainWindow.xaml; InitializeComponent below
        // creates these.
        private bool _contentLoaded;
        /// <summary>
        /// The taskbar icon is added as a child of MainGrid, so it sits in the window's own visual
        /// tree instead of being created as a separate object.
        /// </summary>
        internal TaskbarIcon TrayIcon;
        internal Grid MainGrid;
        /// <summary>
        /// These menu items stay null until InitializeComponent runs, which is why
        /// UpdateTrayMenuLanguage checks each one before setting its header.
        /// </summary>
        internal MenuItem TrayMenuItem_OpenPanel;
        internal MenuItem TrayMenuItem_Wallpaper;
        internal MenuItem TrayMenuItem_ClockMode;
        internal MenuItem TrayMenuItem_SleepMode;
        internal MenuItem TrayMenuItem_FullscreenFps;
        internal MenuItem TrayMenuItem_Exit;

        /// <summary>
        /// The _contentLoaded flag makes any later call a no-op, so event handlers are never
        /// attached twice. The menu items are created without headers; their text is filled in only
        /// when UpdateTrayMenuLanguage is called.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Title = appName;

            Closing += Window_Closing;
            StateChanged += Window_StateChanged;
            SizeChanged += Window_SizeChanged;

            TrayMenuItem_OpenPanel = new MenuItem();
            TrayMenuItem_OpenPanel.Click += MenuItem_OpenPanel_Click;

            TrayMenuItem_Wallpaper = new MenuItem();
            TrayMenuItem_Wallpaper.Click += Tray_Wallpaper_Click;

            TrayMenuItem_ClockMode = new MenuItem();
            TrayMenuItem_ClockMode.Click += Tray_ClockMode_Click;

            TrayMenuItem_SleepMode = new MenuItem();
            TrayMenuItem_SleepMode.Click += Tray_SleepMode_Click;

            TrayMenuItem_FullscreenFps = new MenuItem();
            TrayMenuItem_FullscreenFps.Click += Tray_FullscreenFps_Click;

            TrayMenuItem_Exit = new MenuItem();
            TrayMenuItem_Exit.Click += MenuItem_Exit_Click;

            var trayMenu = new ContextMenu();
            trayMenu.Items.Add(TrayMenuItem_OpenPanel);
            trayMenu.Items.Add(TrayMenuItem_Wallpaper);
            trayMenu.Items.Add(TrayMenuItem_ClockMode);
            trayMenu.Items.Add(TrayMenuItem_SleepMode);
            trayMenu.Items.Add(TrayMenuItem_FullscreenFps);
            trayMenu.Items.Add(TrayMenuItem_Exit);

            TrayIcon = new TaskbarIcon();
            TrayIcon.ContextMenu = trayMenu;
            TrayIcon.TrayMouseDoubleClick += TrayIcon_TrayMouseDoubleClick;

            MainGrid = new Grid();
            MainGrid.Children.Add(TrayIcon);

            Content = MainGrid;
        }

        /// <summary>
        /// A new size with zero width or zero height skips the relayout. Otherwise the grid's
        /// layout pass is forced and the WebView is asked to repaint. Any exception is swallowed,
        /// so it never escapes the event.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    if (Content is Grid g) g.UpdateLayout();
                    webView?.InvalidateVisual();
                }
            }
            catch { }
        }

        /// <summary>
        /// Closing goes ahead only when _isExiting is already true. In every other case the close
        /// is cancelled, the window is hidden to the tray and the WebView idle timer is started.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExiting)
            {
                e.Cancel = true;
                this.Hide();
                StartWebViewIdleTimer();
            }
        }

        /// <summary>
        /// Double-clicking the tray icon and the Open Panel menu item both lead to RestoreWindow.
        /// </summary>
        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs? e)
        {
            RestoreWindow();
        }

        private void MenuItem_OpenPanel_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
        }

        /// <summary>
        /// This is async void, so callers cannot await it. The WebSocket manager is looked up from
        /// the app's service provider on each call, and if the provider or service is missing
        /// nothing is sent. Exceptions are caught here because an exception escaping an async void
        /// method would be raised on the dispatcher.
        /// </summary>
        private async void SendRemoteCommand(string action)
        {
            try
            {
                var ws = ((App)Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                if (ws != null)
                {
                    await ws.BroadcastAsync(new { type = "remote_command", action = action });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Produces two outputs. It posts a desktopUpdateAvailable message to the page every time
        /// an update is found and the WebView is ready. It also shows a toast, but only once per
        /// version within the cooldown window. If no update is found it returns before touching the
        /// UI, and any failure is swallowed.
        /// </summary>
        private async void CheckForUpdatesAsync()
        {
            try
            {
                var updateSvc = BrinoRio.Services.UpdateCheckService.Instance;
                bool updateAvailable = await updateSvc.CheckForUpdatesAsync();

                if (!updateAvailable) return;

                string latestVersionStr = updateSvc.LatestVersion;
                string installerType = updateSvc.InstallerType;
                // An installer type of CLASSIC or Standalone, compared case-insensitively, selects
                // the direct download URL as the target. Any other type selects the store link.
                bool isClassic = installerType.Equals("CLASSIC", StringComparison.OrdinalIgnoreCase) || installerType.Equals("Standalone", StringComparison.OrdinalIgnoreCase);
                string downloadUrl = updateSvc.DownloadUrl;
                string storeUrl = "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID";
                string targetUrl = isClassic ? downloadUrl : storeUrl;

                // Invoke runs the block on the UI thread, which CoreWebView2 and the config save
                // need. If the caller is already on that thread, the block runs inline.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        // The page gets both URLs plus the chosen targetUrl, so it can pick which
                        // to show. This message is not limited by the toast cooldown below.
                        string json = JsonSerializer.Serialize(new
                        {
                            type = "desktopUpdateAvailable",
                            version = latestVersionStr,
                            installerType = installerType,
                            downloadUrl = downloadUrl,
                            storeUrl = storeUrl,
                            targetUrl = targetUrl,
                            releaseNotes = updateSvc.ReleaseNotes
                        });
                        webView.CoreWebView2.PostWebMessageAsJson(json);
                    }

                    long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // 30 × 24 × 60 × 60 × 1000 = 2,592,000,000 ms. The leading 30L keeps the
                    // multiplication in 64-bit arithmetic, because the product is larger than
                    // int.MaxValue (2,147,483,647).
                    long cooldownMs = 30L * 24 * 60 * 60 * 1000; // 30 days cooldown per version

                    // A toast fires when the version differs from the last one notified, or when
                    // the cooldown has elapsed. For example, if 2.0.0 was notified before and
                    // 2.1.0 arrives, the toast shows at once. If the same version was notified 10
                    // days ago (864,000,000 ms), the toast is skipped. The version and time are
                    // saved before the toast is built, so the cooldown starts even if no toast
                    // ends up shown.
                    if (config.LastUpdateNotificationVersion != latestVersionStr || (nowMs - config.LastUpdateNotificationDateMs) >= cooldownMs)
                    {
                        config.LastUpdateNotificationVersion = latestVersionStr;
                        config.LastUpdateNotificationDateMs = nowMs;
                        this.SaveConfig();

                        // The configured language wins; if it is empty, the OS UI culture's
                        // two-letter code is used. Matching ignores case, and any code not listed,
                        // such as "de", falls to the default branch.
                        string lang = string.IsNullOrEmpty(config.Language) ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : config.Language;
                        string title, message, downloadBtn;

                        switch (lang.ToLowerInvariant())
                        {
                            case "en":
                                title = "🚀 DraneDex Server Update";
                                message = isClassic ? $"A new version (v{latestVersionStr}) is available for download." : $"A new version (v{latestVersionStr}) is available on Microsoft Store.";
                                downloadBtn = isClassic ? "Download Update" : "Update on Microsoft Store";
                                break;
                            case "es":
                                title = "🚀 Actualización de DraneDex Server";
                                message = isClassic ? $"Una nueva versión (v{latestVersionStr}) está disponible para descargar." : $"Una nueva versión (v{latestVersionStr}) está disponible en Microsoft Store.";
                                downloadBtn = isClassic ? "Descargar Actualización" : "Actualizar en Microsoft Store";
                                break;
                            case "fr":
                                title = "🚀 Mise à jour de DraneDex Server";
                                message = isClassic ? $"Une nouvelle version (v{latestVersionStr}) est disponible au téléchargement." : $"Une nouvelle version (v{latestVersionStr}) est disponible sur le Microsoft Store.";
                                downloadBtn = isClassic ? "Télécharger la Mise à Jour" : "Mettre à jour sur le Microsoft Store";
                                break;
                            case "pl":
                                title = "🚀 Aktualizacja DraneDex Server";
                                message = isClassic ? $"Nowa wersja (v{latestVersionStr}) jest dostępna do pobrania." : $"Nowa wersja (v{latestVersionStr}) jest dostępna w Microsoft Store.";
                                downloadBtn = isClassic ? "Pobierz Aktualizację" : "Aktualizuj w Microsoft Store";
                                break;
                            case "ru":
                                title = "🚀 Обновление DraneDex Server";
                                message = isClassic ? $"Новая версия (v{latestVersionStr}) доступна для скачивания." : $"Новая версия (v{latestVersionStr}) доступна в Microsoft Store.";
                                downloadBtn = isClassic ? "Скачать обновление" : "Обновить в Microsoft Store";
                                break;
                            default:
                                title = "🚀 Atualização do DraneDex Server";
                                message = isClassic ? $"Uma nova versão (v{latestVersionStr}) está disponível para download." : $"Uma nova versão (v{latestVersionStr}) está disponível na Microsoft Store.";
                                downloadBtn = isClassic ? "Baixar Atualização" : "Atualizar na Microsoft Store";
                                break;
                        }

                        // The toast is shown only if targetUrl parses as an absolute URI. For
                        // example, an empty download URL produces no toast, even though the
                        // notification stamp was already saved. Both the toast body and its button
                        // launch the target by protocol activation.
                        if (Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri? targetUri))
                        {
                            new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                                .AddText(title)
                                .AddText(message)
                                .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                                    .SetContent(downloadBtn)
                                    .SetProtocolActivation(targetUri))
                                .SetProtocolActivation(targetUri)
                                .Show();
                        }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Only this item acts locally: it toggles the wallpaper and then pushes the new state to
        /// the page.
        /// </summary>
        private void Tray_Wallpaper_Click(object sender, RoutedEventArgs e)
        {
            BrinoRio.Services.WallpaperManager.Instance.ToggleWallpaper();
            SendStateToWeb();
        }

        /// <summary>
        /// The clock, sleep and fullscreen-FPS items do nothing locally. Each one just broadcasts a
        /// remote_command with its own action string to the WebSocket clients.
        /// </summary>
        private void Tray_ClockMode_Click(object sender, RoutedEventArgs e)
        {
            SendRemoteCommand("Remote_toggle_clock_mode");
        }

        private void Tray_SleepMode_Click(object sender, RoutedEventArgs e)
        {
            SendRemoteCommand("Remote_toggle_sleep_mode");
        }

        private void Tray_FullscreenFps_Click(object sender, RoutedEventArgs e)
        {
            SendRemoteCommand("Remote_toggle_fullscreen_fps");
        }

        private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
        {
            TerminateApplication(false);
        }

        /// <summary>
        /// Invoke lets this be called from any thread, and the caller blocks until the headers are
        /// set. A null language or an unlisted code lands in the default branch. The null checks
        /// mean a call made before InitializeComponent changes nothing and does not throw.
        /// </summary>
        public void UpdateTrayMenuLanguage(string lang)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (lang?.ToLowerInvariant())
                {
                    case "en":
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Open Panel";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Desktop Live Wallpaper";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Clock Mode";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Sleep Mode";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 Fullscreen FPS";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Exit";
                        break;
                    case "es":
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Abrir Panel";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Fondo de Pantalla Vivo";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Modo Reloj";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Modo Reposo";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 FPS Pantalla Completa";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Salir";
                        break;
                    case "fr":
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Ouvrir le Panneau";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Fond d'Écran Animé";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Mode Horloge";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Mode Veille";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 FPS Plein Écran";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Quitter";
                        break;
                    case "pl":
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Otwórz Panel";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Animowana Tapeta Pulpitu";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Tryb Zegara";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Tryb Uśpienia";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 FPS Pełny Ekran";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Wyjdź";
                        break;
                    case "ru":
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Открыть панель";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Живые обои рабочего стола";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Режим часов";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Режим сна";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 FPS на весь экран";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Выйти";
                        break;
                    default:
                        if (TrayMenuItem_OpenPanel != null) TrayMenuItem_OpenPanel.Header = "Abrir Painel";
                        if (TrayMenuItem_Wallpaper != null) TrayMenuItem_Wallpaper.Header = "🖼️ Papel de Parede Desktop";
                        if (TrayMenuItem_ClockMode != null) TrayMenuItem_ClockMode.Header = "🕐 Modo Relógio";
                        if (TrayMenuItem_SleepMode != null) TrayMenuItem_SleepMode.Header = "🌙 Modo Descanso";
                        if (TrayMenuItem_FullscreenFps != null) TrayMenuItem_FullscreenFps.Header = "📺 FPS Fullscreen";
                        if (TrayMenuItem_Exit != null) TrayMenuItem_Exit.Header = "Sair";
                        break;
                }
            });
        }

        /// <summary>
        /// Both wrappers call SendStateToWeb and discard any exception. RefreshState further down
        /// calls it unwrapped, so there exceptions reach the caller.
        /// </summary>
        private void SendStateToWebSafe()
        {
            try { SendStateToWeb(); }
            catch { }
        }

        private void RefreshWebStateSafe()
        {
            try { SendStateToWeb(); }
            catch { }
        }

        /// <summary>
        /// The license call is outside any try, so a failure there propagates to whoever awaits
        /// this task. Only the posting step is guarded. If the WebView is not ready, the result is
        /// not delivered.
        /// </summary>
        private async Task CheckStoreLicenseAsync()
        {
            bool hasLicense = await MicrosoftStoreManager.Instance.CheckStoreLicenseAsync();
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        string json = JsonSerializer.Serialize(new
                        {
                            type = "msstore_license_checked",
                            hasLicense = hasLicense
                        });
                        webView.CoreWebView2.PostWebMessageAsJson(json);
                    }
                }
                catch { }
            });
        }
        /// <summary>
        /// The status is sent as its numeric enum value in string form; for example, a Status whose
        /// underlying value is 1 is sent as "1". A failed store call is swallowed by the outer
        /// catch, and then the page gets no message at all.
        /// </summary>
        private async Task RequestStoreReviewAsync()
        {
            try
            {
                var result = await MicrosoftStoreManager.Instance.RequestStoreReviewAsync();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (webView?.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new
                            {
                                type = "store_review_result",
                                status = ((int)result.Status).ToString()
                            }));
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Runs a fixed sequence: enable gaming mode, turn on autostart, install the PawnIO device
        /// if it is not working, fix the firewall, then retry sensor setup. An exception stops the
        /// remaining steps and is logged to telemetry with its message only. The finally block
        /// always pushes fresh state to the page, whether the steps succeeded or not.
        /// </summary>
        private async Task RunSystemFixAsync()
        {
            try
            {
                var elevationBootstrapper = new BrinoRio.Core.Bootstrap.ElevationBootstrapper();
                await elevationBootstrapper.EnableGamingModeAsync();

                if (config != null)
                {
                    config.AutoStart = true;
                    // Setting AutoStartMigratedV2 together with AutoStart records that the
                    // autostart setting has been applied under this flag.
                    config.AutoStartMigratedV2 = true;
                    this.SaveConfig();
                }

                // The silent install and the reboot check run only when the device is not already
                // working.
                if (!BrinoRio.Core.Bootstrap.PawnIoInstaller.IsPawnIoDeviceWorking())
                {
                    await BrinoRio.Core.Bootstrap.PawnIoInstaller.InstallPawnIoSilentlyAsync();
                    // A reboot left pending while the CPU temperature still reads nothing is
                    // what the scheduler reports as resolved once a reading comes back.
                    if (config != null)
                    {
                        // A null sensor provider falls back to 0. Any reading of 0 or below counts
                        // as no reading and is passed to IsRebootRequired as false.
                        float cpuTemp = HardwareSensorProvider.Instance?.CpuTemp ?? 0;
                        config.RebootPendingCpuTemp = BrinoRio.Core.Bootstrap.PawnIoInstaller.IsRebootRequired(cpuTemp > 0);
                        this.SaveConfig();
                    }
                }

                ((App)Application.Current).ServiceProvider?.GetService<BrinoRio.Core.Diagnostics.SystemDiagnostics>()?.FixFirewallSilently();

                // Polls up to 15 times, one second apart (about 15 s), for cpu_temp to become
                // available. The task is not awaited, so the finally block runs before polling
                // ends.
                var hw = ((App)Application.Current).ServiceProvider?.GetService<HardwareSensorProvider>();
                hw?.RetryInit();
                _ = Task.Run(async () =>
                {
                    int retries = 0;
                    while (hw != null && !hw.IsSensorAvailable("cpu_temp") && retries < 15) { await Task.Delay(1000); retries++; }
                });
            }
            catch (Exception ex) 
            { 
                TelemetryLogger.LogEvent("mode2_system_fix_error", new { Error = ex.Message }); 
            }
            finally
            {
                // SendStateToWeb is marshalled to this window's dispatcher because the method may
                // resume off the UI thread after the awaits.
                Dispatcher.Invoke(() => SendStateToWeb());
            }
        }

        private void RefreshState()
        {
            SendStateToWeb();
        }

        /// <summary>
        /// Delivers the reward through three channels: a message to the page, a toast, and a
        /// WebSocket broadcast to connected devices. Each step is traced to a log file under
        /// LocalApplicationData. Every log write has its own try, so a failed write never stops
        /// delivery.
        /// </summary>
        public void ShowAchievementModal()
        {
            try
            {
                string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexAchievement.log");
                try { File.AppendAllText(logFile, $"[{DateTime.Now}] ShowAchievementModal called! Restoring window...\n"); } catch { }

                RestoreWindow();

                if (webView?.CoreWebView2 != null)
                {
                    try { File.AppendAllText(logFile, $"[{DateTime.Now}] Posting showAchievementReward to webView...\n"); } catch { }
                    string json = JsonSerializer.Serialize(new { type = "showAchievementReward" });
                    webView.CoreWebView2.PostWebMessageAsJson(json);
                }
                else
                {
                    try { File.AppendAllText(logFile, $"[{DateTime.Now}] webView not ready yet. Set _pendingAchievementReward = true.\n"); } catch { }
                    // The flag records that the page never received the reward message, because
                    // the WebView was not ready yet.
                    _pendingAchievementReward = true;
                }

                try { File.AppendAllText(logFile, $"[{DateTime.Now}] Triggering Windows Toast...\n"); } catch { }
                this.ShowAchievementToast();

                try { File.AppendAllText(logFile, $"[{DateTime.Now}] Broadcasting ACHIEVEMENT_UNLOCKED_NOTIFY to connected devices...\n"); } catch { }
                var ws = ((App)Application.Current).ServiceProvider?.GetService<RawWebSocketManager>();
                // Without a WebSocket manager the method returns after the toast. The broadcast
                // itself is not awaited, so its failures are not seen here.
                if (ws == null) return;
                _ = ws.BroadcastAsync(new { type = "ACHIEVEMENT_UNLOCKED_NOTIFY" });
            }
            catch (Exception ex)
            {
                // Errors are written in full to the same log file and in short form to the
                // console. Nothing is rethrown.
                try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexAchievement.log"), $"[{DateTime.Now}] [Achievement Error] {ex}\n"); } catch { }
                Console.WriteLine($"[Achievement] Error showing modal in webView: {ex.Message}");
            }
        }
    }
}
