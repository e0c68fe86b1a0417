/*
 * Runs the main window's lifecycle: startup wiring, on-demand creation of the embedded web panel,
 * purchase toasts, and ordered shutdown. InitializeServer starts a two-second UI timer and a
 * background state worker, then subscribes to WebSocket events. For each remote settings command
 * it saves the change to config and passes it on to the panel on the dispatcher thread. From the
 * command line, config and startup-task activation it decides whether to start hidden or build the
 * WebView at once. CreateAndInitializeWebView builds the control and its handlers and loads the
 * panel from a local address, and NavigationCompleted then pushes state into it. The _isExiting
 * and _isInitializingWebView flags coordinate these paths with the single-instance watcher and
 * with PrepareForShutdown, which TerminateApplication calls first.
 */
using BrinoRio.Core.Transport;
using BrinoRio.Services;
using BrinoRio.Core.Models;
using H.NotifyIcon.Core;
using Makaretu.Dns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Windows.ApplicationModel.Activation;
using MultiImage = System.Windows.Controls.Image;

namespace BrinoRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a localized toast for a finished purchase, brings the window forward, and asks the web
    /// panel to play its celebration. If the panel is not ready yet, it keeps trying in the
    /// background. Any exception is appended to the UI error log instead of being thrown to the
    /// caller.
    /// </summary>
    public void ShowPurchaseCelebrationToast(string productId)
    {
        try
        {
            // Uses the config language when one is set, otherwise the OS UI culture's two-letter
            // code. For example "de" matches no case below and falls to the Portuguese default.
            string lang = !string.IsNullOrEmpty(config?.Language)
                ? config.Language
                : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // Only two product ids are recognized. Any other id, including null, is treated as a
            // theme unlock and gets the theme wording.
            bool isPro = productId == "dranedex_pro";
            bool isSentinel = productId == "dranedex_sentinel";

            string title, body, btnText;
            // Lowercasing lets "EN" from config match "en". A regional code such as "en-US"
            // matches no case and falls to default.
            switch (lang.ToLowerInvariant())
            {
                case "en":
                    title = isPro ? "🎉 DraneDex PRO Activated!" : (isSentinel ? "🛡️ DraneDex Sentinel Activated!" : "🎨 New Theme Unlocked!");
                    body = isPro ? "All PRO features and themes have been successfully unlocked on this PC." :
                               (isSentinel ? "Advanced hardware alerts unlocked on this PC." : "Your new theme is unlocked and ready to use.");
                    btnText = "Open Server";
                    break;
                case "es":
                    title = isPro ? "🎉 ¡DraneDex PRO Activado!" : (isSentinel ? "🛡️ ¡DraneDex Sentinel Activado!" : "🎨 ¡Nuevo Tema Desbloqueado!");
                    body = isPro ? "Todas las funciones PRO y temas se han desbloqueado con éxito en este PC." :
                               (isSentinel ? "Alertas avanzadas de hardware desbloqueadas en este PC." : "Tu nuevo tema está desbloqueado y listo para usar.");
                    btnText = "Abrir Servidor";
                    break;
                case "fr":
                    title = isPro ? "🎉 DraneDex PRO Activé !" : (isSentinel ? "🛡️ DraneDex Sentinel Activé !" : "🎨 Nouveau Thème Débloqué !");
                    body = isPro ? "Toutes les fonctionnalités PRO et thèmes ont été débloqués sur ce PC." :
                               (isSentinel ? "Alertes matérielles avancées débloquées sur ce PC." : "Votre nouveau thème est débloqué et prêt à l'emploi.");
                    btnText = "Ouvrir le Serveur";
                    break;
                case "pl":
                    title = isPro ? "🎉 DraneDex PRO Aktywowany!" : (isSentinel ? "🛡️ DraneDex Sentinel Aktywowany!" : "🎨 Nowy Motyw Odblokowany!");
                    body = isPro ? "Wszystkie funkcje PRO i motywy zostały pomyślnie odblokowane na tym komputerze." :
                               (isSentinel ? "Zaawansowane alerty sprzętowe zostały odblokowane na tym komputerze." : "Twój nowy motyw został odblokowany.");
                    btnText = "Otwórz Serwer";
                    break;
                case "ru":
                    title = isPro ? "🎉 DraneDex PRO Активирован!" : (isSentinel ? "🛡️ DraneDex Sentinel Активирован!" : "🎨 Новый тему разблокирован!");
                    body = isPro ? "Все функции PRO и темы успешно разблокированы на этом ПК." :
                               (isSentinel ? "Расширенные оповещения оборудования разблокированы на этом ПК." : "Ваша новая тема разблокирована и готова к использованию.");
                    btnText = "Открыть Сервер";
                    break;
                default:
                    title = isPro ? "🎉 DraneDex PRO Ativado!" : (isSentinel ? "🛡️ DraneDex Sentinel Ativado!" : "🎨 Novo Tema Desbloqueado!");
                    body = isPro ? "Todos os recursos PRO e temas foram desbloqueados com sucesso neste PC." :
                               (isSentinel ? "Alertas avançadas de hardware desbloqueadas neste PC." : "Seu novo tema foi desbloqueado e está pronto para uso.");
                    btnText = "Abrir Servidor";
                    break;
            }

            // The button carries action=openServer with background activation.
            // ToastNotificationManagerCompat_OnActivated below reads that argument when the button
            // is clicked.
            new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                .AddText(title)
                .AddText(body)
                .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                    .SetContent(btnText)
                    .AddArgument("action", "openServer")
                    .SetBackgroundActivation())
                .Show();

            // Removing before adding leaves exactly one subscription however many purchases are
            // shown, so a single click is never handled twice.
            Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;
            Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

            // The sound is best-effort; a failure here must not stop the window restore and panel
            // message that follow.
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }

            // Restore and bring to front to focus the window immediately
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Runs through the dispatcher so it works whichever thread calls
                    // ShowPurchaseCelebrationToast.
                    RestoreWindow();
                    // Turning Topmost on and straight off again lifts the window to the front
                    // without leaving it pinned above other windows. It is skipped when the window
                    // is already topmost.
                    if (!this.Topmost)
                    {
                        this.Topmost = true;
                        this.Topmost = false;
                    }
                }
                catch { }
            });

            // Trigger rich animated purchase celebration in Web UI
            if (webView != null && webView.CoreWebView2 != null)
            {
                // The product id goes to the panel so the web side can choose its own animation.
                var msg = new { type = "purchaseCelebration", productId = productId };
                webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(msg));
            }
            else
            {
                // This branch runs when the WebView or its core does not exist yet, for example
                // after a hidden start. It polls every 250 ms, up to 20 times (about 5 seconds),
                // and posts once the core appears. After that the celebration is dropped.
                Task.Run(async () =>
                {
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(250);
                        bool sent = false;
                        // webView is a UI object, so the check and the post both run on the
                        // dispatcher. sent is captured by the lambda and read once the await
                        // completes.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                var msg = new { type = "purchaseCelebration", productId = productId };
                                webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(msg));
                                sent = true;
                            }
                        });
                        // Stops polling after the first successful post, so the panel gets at most
                        // one celebration message from this loop.
                        if (sent) break;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            try
            {
                // The log write has its own guard, so a failing write cannot throw out of the
                // catch block.
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                    $"[Toast Purchase Error] {DateTime.Now}: {ex}\n");
            }
            catch { }
        }
    }

    /// <summary>
    /// Handles toast activations. Both openServer and open_support bring the window forward, and
    /// open_support also tries to open the panel's support view. Any other action is ignored.
    /// </summary>
    private void ToastNotificationManagerCompat_OnActivated(Microsoft.Toolkit.Uwp.Notifications.ToastNotificationActivatedEventArgsCompat e)
    {
        // Parse turns the toast argument string into key/value pairs. Toasts without an action key
        // do nothing.
        var args = Microsoft.Toolkit.Uwp.Notifications.ToastArguments.Parse(e.Argument);
        if (args.Contains("action"))
        {
            if (args["action"] == "openServer" || args["action"] == "open_support")
            {
                // Window members must be touched on the UI thread, so all window work is
                // marshalled through the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A minimized window is shown, maximized and put back in the taskbar, undoing
                    // what the hidden-start path in InitializeServer does.
                    if (this.WindowState == WindowState.Minimized)
                    {
                        this.Show();
                        this.WindowState = WindowState.Maximized;
                        this.ShowInTaskbar = true;
                    }
                    // Activate runs whatever the window's state, so a restored but background
                    // window is also focused.
                    this.Activate();
                    if (!this.Topmost)
                    {
                        this.Topmost = true;
                        this.Topmost = false;
                    }

                    if (args["action"] == "open_support")
                    {
                        // The script checks which of two panel functions exists and calls the
                        // first one found. Script errors are swallowed because the window has
                        // already been raised.
                        try
                        {
                            // Attempt to forward opening the support panel via web page evaluation
                            webView?.CoreWebView2?.ExecuteScriptAsync("if (typeof openFloatingSupport === 'function') openFloatingSupport(); else if (typeof toggleFloatingSupport === 'function') toggleFloatingSupport();");
                        }
                        catch { }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Sends one onboarding event to the analytics collection endpoint without waiting for the
    /// result. All exceptions, network failures included, are swallowed. Because it is async void,
    /// callers cannot await it or see its result.
    /// </summary>
    private async void SendOnboardingEventAsync()
    {
        try
        {
            using var client = new HttpClient();
            string measurementId = "YOUR_MEASUREMENT_ID_HERE";
            string apiSecret = "YOUR_API_SECRET_HERE";
            string endpoint = $"https://www.google-analytics.com/mp/collect?measurement_id={measurementId}&api_secret={apiSecret}";
            
            // client_id is a fresh GUID on every call, so the event is not tied to any stored
            // identifier.
            var payload = new
            {
                client_id = Guid.NewGuid().ToString(),
                events = new[]
                {
                    new { name = "desktop_onboarding_started" }
                }
            };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The response status is never read; an error status is handled the same as success.
            await client.PostAsync(endpoint, content);
        }
        catch { }
    }

    /// <summary>
    /// Runs once at startup. It wires timers, workers and remote command handling, then either
    /// hides the window or builds the web panel. Anything that throws stops the rest of startup and
    /// is written to the UI error log.
    /// </summary>
    public void InitializeServer()
    {
        try
        {
            // The flag is set and saved straight after the send starts, without waiting for it. So
            // the event is tried at most once per config, even when the POST fails.
            if (!config.HasSentOnboarding)
            {
                SendOnboardingEventAsync();
                config.HasSentOnboarding = true;
                SaveConfig();
            }

            // DispatcherTimer ticks on the UI thread, so SendStateToWeb can use webView directly
            // every 2 seconds.
            _uiUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _uiUpdateTimer.Tick += (s, ev) => SendStateToWeb();
            _uiUpdateTimer.Start();

            // The token source is kept in a field so PrepareForShutdown can cancel this worker.
            _uiStateWorkerCts = new CancellationTokenSource();
            Task.Run(() => RunBackgroundSystemStateWorkerAsync(_uiStateWorkerCts.Token));

            CloudManifestManager.Instance.StartService();

            // Settings JSON from mobile clients is passed to the panel unchanged. With no panel
            // (for example after a hidden start) the message is dropped; it is not queued.
            RawWebSocketManager.OnMobileSettingsReceived += (settingsJson) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.PostWebMessageAsJson(settingsJson);
                    }
                });
            };

            // Commands arrive as "Prefix:value" strings. Each branch saves the new setting to
            // config first, then mirrors it to the panel on the dispatcher. Unknown prefixes and
            // null commands are ignored.
            RawWebSocketManager.OnRemoteCommandReceived += (command) =>
            {
                if (command != null && command.StartsWith("Remote_set_language:"))
                {
                    // For example "Remote_set_language: pt-BR" becomes "pt-BR" after Trim.
                    string lang = command.Substring("Remote_set_language:".Length).Trim();
                    // Accepts only letters, digits and hyphens, 2 to 10 characters. That keeps
                    // quotes and other script syntax out of the setLanguage call built below.
                    if (!string.IsNullOrEmpty(lang) && Regex.IsMatch(lang, "^[a-zA-Z0-9-]{2,10}$"))
                    {
                        // A language equal to the current one, ignoring case, returns early.
                        // Nothing is saved, rebroadcast or sent to the panel.
                        if (config != null && string.Equals(config.Language, lang, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        if (config != null)
                        {
                            config.Language = lang;
                            SaveConfig();
                        }

                        // The tray, overlay, connected clients and panel are updated even when
                        // config is null and nothing is saved.
                        UpdateTrayMenuLanguage(lang);

                        // Update main overlay language and broadcast to all clients
                        BrinoRio.Services.OverlayManager.Instance.SetLanguage(lang);
                        try
                        {
                            // The manager is looked up in the app's service provider. If the
                            // provider or service is missing, the broadcast is skipped without
                            // error.
                            var rws = ((App)Application.Current).ServiceProvider?.GetService(typeof(RawWebSocketManager)) as RawWebSocketManager;
                            // BroadcastAsync is not awaited, so the panel update below does not
                            // wait for clients to receive language_changed.
                            rws?.BroadcastAsync(new { type = "language_changed", lang = lang });
                        }
                        catch { }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.ExecuteScriptAsync($"setLanguage('{lang}');");
                            }
                        });
                    }
                }
                else if (command != null && command.StartsWith("Remote_theme_changed:"))
                {
                    // Any non-empty id is stored as the active theme. Unlike the language branch,
                    // there is no format check here.
                    string themeId = command.Substring("Remote_theme_changed:".Length).Trim();
                    if (!string.IsNullOrEmpty(themeId))
                    {
                        if (config != null)
                        {
                            config.ActiveTheme = themeId;
                            SaveConfig();
                        }

                        // Telemetry is told about the new active theme before the panel is synced.
                        BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportActiveTheme(themeId, null, 1);

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                var msg = new { type = "active_theme_sync", id = themeId };
                                webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(msg));
                            }
                        });
                    }
                }
                else if (command != null && command.StartsWith("Remote_set_visibility:"))
                {
                    // The payload has the form "key=bool", for example "recordHistory=true".
                    string payload = command.Substring("Remote_set_visibility:".Length).Trim();
                    if (!string.IsNullOrEmpty(payload))
                    {
                        var parts = payload.Split('=');
                        // Needs exactly two parts and a value bool.TryParse accepts, ignoring
                        // case. So "a=b=true" and "recordHistory=yes" are both ignored.
                        if (parts.Length == 2 && bool.TryParse(parts[1].Trim(), out bool isChecked))
                        {
                            string key = parts[0].Trim();
                            // Only recordHistory changes host state: it updates the saved config
                            // and PresentMonProvider's static flag. Other keys are only echoed to
                            // the panel.
                            if (key == "recordHistory" && config != null)
                            {
                                config.EnableGameHistory = isChecked;
                                SaveConfig();
                                BrinoRio.Core.Providers.PresentMonProvider.EnableGameHistory = isChecked;
                            }
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (webView != null && webView.CoreWebView2 != null)
                                {
                                    var msg = new { type = "remote_visibility_sync", key = key, val = isChecked };
                                    webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(msg));
                                }
                            });
                        }
                    }
                }
                else if (command != null && (command.StartsWith("Remote_set_web_palette:") || command.StartsWith("Web_set_palette:")))
                {
                    // Two prefixes of different lengths share this branch, so the value is
                    // everything after the first colon. For example "Web_set_palette:dark" gives
                    // "dark".
                    string palId = command.Substring(command.IndexOf(':') + 1).Trim();
                    if (!string.IsNullOrEmpty(palId))
                    {
                        if (config != null)
                        {
                            config.ActiveWebPalette = palId;
                            SaveConfig();
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                var msg = new { type = "web_palette_changed", id = palId };
                                webView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(msg));
                            }
                        });

                        // Broadcast to mobile clients
                        var rws = ((App)Application.Current).ServiceProvider?.GetService(typeof(RawWebSocketManager)) as RawWebSocketManager;
                        // Palette changes are also broadcast to mobile clients, without waiting
                        // for the send to finish.
                        rws?.BroadcastAsync(new { type = "web_palette_changed", id = palId });
                    }
                }
            };

            // The first element is the executable path, which never matches either flag.
            var args = Environment.GetCommandLineArgs();
            bool minimized = false;
            foreach (var arg in args)
            {
                // A minimized flag is ignored when ElevationBootstrapper.ShowWindowRequested is
                // set.
                if (arg == "--minimized" || arg == "-minimized")
                {
                    if (!BrinoRio.Core.Bootstrap.ElevationBootstrapper.ShowWindowRequested)
                    {
                        minimized = true;
                    }
                }
            }

            bool startedViaStartupTask = false;
            try
            {
                // Any exception from the activation query is treated as "not started by the
                // startup task".
                var actEventArgs = Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();
                if (actEventArgs != null && actEventArgs.Kind == ActivationKind.StartupTask)
                {
                    startedViaStartupTask = true;
                }
            }
            catch { }
            // So the window starts hidden when the command-line flag, the StartMinimized setting
            // or a startup-task launch asks for it. An explicit show request always wins.
            if ((config?.StartMinimized ?? false) || startedViaStartupTask)
            {
                if (!BrinoRio.Core.Bootstrap.ElevationBootstrapper.ShowWindowRequested)
                {
                    minimized = true;
                }
            }

            // Check for updates silently in the background on launch
            CheckForUpdatesAsync();
            // Neither call is awaited, so the update check and the startup-state sync do not delay
            // the window decision below.
            SyncStartupStateWithWindowsAsync();

            // A hidden start skips WebView creation entirely and starts the idle timer instead.
            // The panel is built later by CreateAndInitializeWebView.
            if (minimized)
            {
                this.WindowState = WindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Hide();
                StartWebViewIdleTimer();
            }
            else
            {
                // Not awaited. That method handles its own failures with retries and an error
                // dialog.
                CreateAndInitializeWebView();
            }
        }
        catch (Exception ex)
        {
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                $"[InitializeServer Error] {DateTime.Now}: {ex}\n");
        }
    }

    /// <summary>
    /// Tears things down in order. First the exit flag for background loops, then the worker and
    /// timers so nothing is pushed into a WebView being disposed. Then the WebView, overlays and
    /// PresentMon, and last the show-event handle and tray icon. Each step has its own guard, so
    /// one failure does not skip the rest.
    /// </summary>
    public void PrepareForShutdown()
    {
        // The single-instance watcher checks this flag after each wake-up, so setting it first
        // lets that loop end.
        _isExiting = true;

        try { _uiStateWorkerCts?.Cancel(); _uiStateWorkerCts?.Dispose(); } catch { }
        try { _webViewIdleTimer?.Stop(); } catch { }
        try { _uiUpdateTimer?.Stop(); } catch { }

        try { DisposeWebView(); } catch { }

        try { UnregisterOverlayHotkey(); } catch { }
        try { OverlayManager.Instance?.Shutdown(); } catch { }
        try { WallpaperManager.Instance?.HideWallpaper(); } catch { }

        try { BrinoRio.Core.Providers.PresentMonProvider.Instance?.Stop(); } catch { }
        try { BrinoRio.Core.Providers.PresentMonProvider.Instance?.Dispose(); } catch { }

        // The watcher loop catches ObjectDisposedException from this handle and exits.
        try { _showEvent?.Dispose(); } catch { }
        try { TrayIcon?.Dispose(); } catch { }
    }

    /// <summary>
    /// Runs the full cleanup and stops PresentMon processes. It optionally starts a fresh copy,
    /// then asks WPF to shut down and forces the process to exit with code 0.
    /// </summary>
    public void TerminateApplication(bool restart = false)
    {
        PrepareForShutdown();

        try
        {
            // Processes are matched by name, so any process called PresentMon is killed, not only
            // ones this app started. Each one gets up to 500 ms to exit.
            foreach (var proc in Process.GetProcessesByName("PresentMon"))
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit(500);
                }
                catch { }
            }
        }
        catch { }

        if (restart)
        {
            try
            {
                // Environment.ProcessPath is preferred; the executing assembly's location is the
                // fallback when it is null.
                string exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
                // UseShellExecute launches the executable through the shell. A failure to start is
                // swallowed and shutdown continues.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        try
        {
            // Shutdown runs on the dispatcher because WPF's Application must be closed from its
            // own thread.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                try { Application.Current?.Shutdown(); } catch { }
            });
        }
        catch { }

        // Exit runs after the shutdown request, so the process ends even if threads or handlers
        // are still running.
        Environment.Exit(0);
    }

    /// <summary>
    /// Listens on a named auto-reset event in the session's Local namespace and restores the window
    /// on the UI thread each time the event is signaled.
    /// </summary>
    private void SetupSingleInstanceWatcher()
    {

        // The guard makes setup idempotent; a second call does nothing.
        if (_showEvent != null) return;
        try
        {
            // Creating by name opens the existing event if there is one. AutoReset means each Set
            // wakes one waiter and resets itself.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BrinoRioShowEvent");
            // The loop blocks a thread-pool thread in WaitOne until a signal arrives.
            Task.Run(() =>
            {
                while (!_isExiting)
                {
                    try
                    {
                        if (_showEvent == null) break;
                        _showEvent.WaitOne();
                        // The flag is checked again after waking, so a signal during shutdown does
                        // not restore a window that is closing.
                        if (_isExiting) break;

                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            RestoreWindow();
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                        // A disposed handle ends the loop for good. Other exceptions are swallowed
                        // and the wait starts again.
                        break;
                    }
                    catch { }
                }
            });
        }
        catch (Exception ex)
        {
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log"),
                  $"[SetupSingleInstanceWatcher Error] {DateTime.Now}: {ex}\n");
        }
    }

    // webView is created dynamically here, on a visible start and whenever the panel is shown again.
    private async System.Threading.Tasks.Task CreateAndInitializeWebView()
    {
        // Returns at once if a control already exists or creation is under way. This stops a
        // second caller during the awaits below from building a second control.
        if (webView != null || _isInitializingWebView) return;

        _isInitializingWebView = true;
        int attempt = 0;
        bool initialized = false;
        // Makes up to three attempts, but only errors of the GPU-process kind are retried.
        while (attempt < 3 && !initialized)
        {
            attempt++;
            try
            {
                // 1. Criar o WebView2 dinâmico
                webView = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 6, 9, 16)
                };

                // Insere o Web Control na base do Grid
                if (this.Content is Grid rootGrid)
                {
                    // The control joins the root Grid before the core is initialized. If Content
                    // is not a Grid, the control is created but never added to the window.
                    rootGrid.Children.Add(webView);
                    try
                    {
                        rootGrid.UpdateLayout();
                    }
                    catch { }
                }

                // Pasta de cache
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrinoRio", "WebView2");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(userDataFolder);

                // These Chromium switches turn off several browser features and background network
                // or update activity, and limit the renderer to one process.
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--disable-features=LayoutNG,OptimizationHints,MediaRouter,Translate,CalculateNativeWinOcclusion --disable-background-networking --renderer-process-limit=1 --disable-component-update --disable-domain-reliability"
                };

                // 2. Inicializar WebView2 explicitamente
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                // The custom environment is passed in so the user data folder and switches above
                // actually apply.
                await webView.EnsureCoreWebView2Async(environment);

                // Attempt to force sizing/translation if the control hasn't fully initialized
                try
                {
                    this.UpdateLayout();
                    (this.Content as Grid)?.UpdateLayout();
                }
                catch { }

                // 3. Configurar eventos assíncronos
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                // The panel posts JSON "action" messages and plain-string commands; each handler
                // takes its own form and lets the other pass.
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                // NavigationCompleted pushes the first state to the panel, and NewWindowRequested
                // sends popups outside the panel.
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                try
                {
                    // Inicializa o gerenciador da Microsoft Store com o handle da janela
                    var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    // Not awaited; failures inside the task it returns are not observed here.
                    BrinoRio.Services.MicrosoftStoreManager.Instance.InitializeAsync(windowHandle);
                }
                catch { }

                // 4. Limpar Service Workers registrados
                try 
                { 
                    // Cached service workers are cleared before the first navigation. The script
                    // added next also removes any that get registered later.
                    await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.ServiceWorkers);
                }
                catch { }

                // 5. Desregistrar Service Workers engessados e Navegar (força reload do HTML customizado)
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                if ('serviceWorker' in navigator) {
                    navigator.serviceWorker.getRegistrations().then(function(r) {
                        if (r.length > 0) {
                            r.forEach(reg => reg.unregister());
                            if (window.location.href.includes('server_ui.html')) {
                                window.location.reload(true);
                            }
                        }
                    });
                }
            ");
                
                // The panel is served from a local HTTP address on port 8000. initialized becomes
                // true once Navigate returns, whether or not the page later loads.
                webView.CoreWebView2.Navigate("http://127.0.0.1:8000/server_ui.html");
                initialized = true;
            }
            catch (Exception ex)
            {
                // Only exceptions whose message contains this code are retried; all others go
                // straight to the error dialog.
                bool isGpuError = ex.Message.Contains("0x80004004");

                // On attempts 1 and 2 the failed control is removed and disposed, then creation is
                // retried after 800 ms. On attempt 3 the error goes to the dialog instead.
                if (isGpuError && attempt < 3)
                {
                    // GPU process error detected. Clean up the dynamic control and retry.
                    if (this.webView != null)
                    {
                        if (this.Content is Grid g)
                        {
                            g.Children.Remove(webView);
                        }

                        try
                        {
                            this.webView.Dispose();
                        }
                        catch { }

                        try
                        {
                            GC.SuppressFinalize(this.webView);
                        }
                        catch { }

                        // Clearing the field lets the next attempt create a new control, and stops
                        // the guard at the top from treating the dead one as ready.
                        this.webView = null;
                    }
                    await Task.Delay(800);
                }
                else
                {
                    // Normal exception or retried already
                    string lang = (!string.IsNullOrWhiteSpace(config?.Language) ? config.Language : DetectSystemLanguage()).ToLowerInvariant();
                    string title = lang switch
                    {
                        "en" => "Critical Error",
                        "es" => "Error Crítico",
                        "fr" => "Erreur Critique",
                        "pl" => "Błąd Krytyczny",
                        "ru" => "Критическая ошибка",
                        _ => "Erro Crítico"
                    };
                    string prefix = lang switch
                    {
                        "en" => "Failed to initialize WebView2.\n\n",
                        "es" => "Error al inicializar WebView2.\n\n",
                        "fr" => "Échec de l'initialisation de WebView2.\n\n",
                        "pl" => "Nie udało się zainicjować WebView2.\n\n",
                        "ru" => "Не удалось инициализировать WebView2.\n\n",
                        _ => "Erro ao inicializar o WebView2.\n\n"
                    };
                    System.Windows.MessageBox.Show(prefix + ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Leaving the loop here keeps webView as created, so later calls return early
                    // at the guard and do not try again.
                    break;
                }
            }
        }
        // Cleared after both success and failure, so the guard only blocks while an attempt is
        // actually running.
        _isInitializingWebView = false;
    }

    /// <summary>
    /// Runs after every navigation, including the reload the service-worker script can trigger, so
    /// each message below may be sent more than once. The webView checks are repeated after each
    /// await because the control may be disposed in the meantime.
    /// </summary>
    private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Send state immediately on navigation (cached values for instant display)
        SendStateToWeb();

        // Flush any deferred achievement reward that arrived before WebView2 was ready
        if (_pendingAchievementReward)
        {
            // The pending flag is cleared only when a core exists to receive the reward. Otherwise
            // it stays set for a later navigation.
            if (webView?.CoreWebView2 is { } wcCore)
            {
                _pendingAchievementReward = false;
                try { wcCore.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "showAchievementReward" })); } catch { }
            }
        }

        // Send cloud banners to feedback/settings pages
        try
        {
            // Errors while fetching the manifest go only to debug output; the history step below
            // still runs.
            var manifest = await CloudManifestManager.Instance.ForceGetManifestAsync();
            if (manifest != null && webView != null && webView.CoreWebView2 != null)
            {
                // Only the banners GetActiveBanners returns are sent, together with the manifest's
                // configuration.
                var active = CloudManifestManager.Instance.GetActiveBanners();
                var payload = new { type = "cloudManifest", config = manifest.Configuration, banners = active };
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("Cloud manifest fetch failed: " + ex.Message);
        }

        // Send game history summary for MCP integration
        try
        {
            // The current history setting is passed to the summary call. Any error in this step is
            // swallowed.
            var summary = await GameHistoryService.Instance.GetSummaryAsync(config.EnableGameHistory, 30);
            if (webView != null && webView.CoreWebView2 != null)
            {
                var historyPayload = new { type = "game_history_data", summary };
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(historyPayload));
            }
        }
        catch { }
    }

    /// <summary>
    /// Intercepts WebView2's window.open / target="_blank" / middle-click.
    /// Opens http/https and Microsoft Store URIs with the system's default handler.
    /// All other URIs are silently dropped — the panel is never a browser.
    /// </summary>
    private void CoreWebView2_NewWindowRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Set before the try, so even an exception or an unsupported scheme never opens a WebView2
        // popup.
        e.Handled = true; // always suppress the native WebView2 popup window

        try
        {
            if (!string.IsNullOrEmpty(e.Uri))
            {
                // Prefix checks ignore case. Schemes such as "mailto:" or "file:" fall through and
                // are dropped.
                if (e.Uri.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("ms-windows-store:", StringComparison.OrdinalIgnoreCase))
                {
                    // UseShellExecute passes the URI to the system's registered default handler
                    // for its scheme.
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }
            }
        }
        catch { }
    }
}
