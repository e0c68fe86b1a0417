/*
 * Hosts the app's main WPF window and the Windows-side state behind it: the JSON config file,
 * custom theme storage, autostart, a global overlay hotkey, the tray icon and the one-time ready
 * toast. The constructor loads the config before anything else, forces the native window handle
 * into existence, and then sets up the tray, overlay, wallpaper, message hook and hotkey, all of
 * which read that config or that handle. Win32 messages reach HwndMessageHook, which routes
 * hotkey, display-change and session-end events to the overlay, wallpaper and shutdown code. Most
 * methods swallow their own exceptions, so a failed step leaves earlier state in place and does
 * not stop the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using H.NotifyIcon;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Windows.ApplicationModel;
using BrinoRio.Core.Providers;
using BrinoRio.Core.Diagnostics;
using BrinoRio.Core.Analytics;
using BrinoRio.Services;

namespace BrinoRio
{
    // =========================================================================
    // MAIN WINDOW (Host WPF com WebView2)
    // =========================================================================

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until the web view is created; SetActiveCustomTheme checks both it and its
        /// CoreWebView2 before posting a message to the page.
        /// </summary>
        WebView2 webView;
        public AppConfig config;
        
        /// <summary>
        /// Value name under the current user's Run registry key, written and removed by
        /// SetAutoStart and read by IsAutoStartEnabled.
        /// </summary>
        private const string appName = "DraneDex Server";

        // DWMA constants for Windows 11 native dark titlebar
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        /// <summary>
        /// ApplyDarkWindowTheme writes both this value and the pre-20H1 value, so whichever one the
        /// running Windows build recognises takes effect.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// Border, caption and text colour attributes, each written by ApplyDarkWindowTheme with a
        /// COLORREF packed as 0x00BBGGRR.
        /// </summary>
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        // Windows Hotkey Constants
        private const int OVERLAY_HOTKEY_ID = 9001;
        /// <summary>
        /// Modifier flags for RegisterHotKey that ParseHotkeyString ORs together; MOD_NOREPEAT is
        /// always the starting value.
        /// </summary>
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        private const uint MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// Window messages that HwndMessageHook reacts to; every other message passes through
        /// unhandled.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;
        /// <summary>
        /// Lets UnregisterOverlayHotkey skip the Win32 call when nothing was registered under
        /// OVERLAY_HOTKEY_ID.
        /// </summary>
        private bool _isHotkeyRegistered = false;

        // Cached system state read on background threads; UI thread reads these directly.
        private volatile bool _cachedPawnIoInstalled = false;
        private volatile bool _cachedRebootRequired = false;
        private volatile bool _cachedUsbDetected = false;

        // Set to true when autostart still has to be synced with the Windows startup task.
        private volatile bool _pendingAutoStartSync = false;

        private System.Threading.CancellationTokenSource _uiStateWorkerCts;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Set as the first step of the constructor, so it stays null until a window exists;
        /// GetLocalizedServerName reads the configured language through it.
        /// </summary>
        public static MainWindow Instance { get; private set; }


        /// <summary>
        /// Detecta o idioma do sistema operacional em runtime.
        /// Retorna o código ISO (pt/en/es/fr/pl/ru) mais próximo, ou "en" como fallback.
        /// </summary>
        public static string DetectSystemLanguage()
        {
            // Any exception while reading culture or region data falls through to "en".
            try
            {
                // The current UI culture is tried first, then the installed UI culture, but only
                // when the first one gives an empty code.
                var cultureCode = System.Globalization.CultureInfo.CurrentUICulture?.TwoLetterISOLanguageName?.ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(cultureCode))
                    cultureCode = System.Globalization.CultureInfo.InstalledUICulture?.TwoLetterISOLanguageName?.ToLowerInvariant();

                // Only these six codes are returned as they are; any other language, such as "de",
                // goes on to the region check.
                if (cultureCode == "pt" || cultureCode == "en" || cultureCode == "es" ||
                    cultureCode == "fr" || cultureCode == "pl" || cultureCode == "ru")
                    return cultureCode;

                // Region is a second chance for Portuguese: a "de" UI culture in region BR returns
                // "pt", while "de" in region DE ends at the "en" fallback.
                var region = System.Globalization.RegionInfo.CurrentRegion?.TwoLetterISORegionName?.ToUpperInvariant();
                if (region == "BR" || region == "PT")
                    return "pt";
            }
            catch { }
            // Reached when neither the language nor the region matched, and after any exception.
            return "en";
        }

        // Localization helper for server names ("PC de [user]", "[user]'s PC", etc.)
        public static string GetLocalizedServerName(string langCode = null)
        {
            // Without a user name there is nothing to put in a template, so the machine name is
            // used as the server name.
            if (string.IsNullOrWhiteSpace(Environment.UserName))
                return Environment.MachineName;
            var code = langCode;
            if (string.IsNullOrWhiteSpace(code))
                code = Instance?.config?.Language ?? DetectSystemLanguage();
            var lowerCode = code.ToLowerInvariant();
            string template;
            // Only en, pl and ru have their own wording; pt, es, fr and every other code fall to
            // the default, so "es" for user Ana gives "PC de Ana".
            switch (lowerCode)
            {
                case "en":
                    template = Environment.UserName + "'s PC";
                    break;
                case "pl":
                    template = "PC użytkownika " + Environment.UserName;
                    break;
                case "ru":
                    template = "ПК " + Environment.UserName;
                    break;
                default:
                    template = "PC de " + Environment.UserName;
                    break;
            }
            return template;
        }

        /// <summary>
        /// Config lives at LocalApplicationData\BrinoRio\config.json. LoadConfig creates the folder
        /// because SaveConfig writes into it without checking.
        /// </summary>
        string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrinoRio", "config.json");

        IntPtr _hwnd = IntPtr.Zero;

        // Icone original de referencia, sem modificacoes pelo handler de saude.
        System.Drawing.Icon _baseIcon;
        private bool? _lastConnectedState = null;
        private bool _isExiting;
        private System.Threading.EventWaitHandle _showEvent;
        private bool _isInitializingWebView;
        private bool _pendingAchievementReward;
        private System.Windows.Threading.DispatcherTimer _uiUpdateTimer;
        private System.Windows.Threading.DispatcherTimer _webViewIdleTimer;

        /// <summary>
        /// Order matters here: Instance and config are set before InitializeComponent, so code that
        /// runs during XAML loading and the later setup steps can read the configured language and
        /// hotkey.
        /// </summary>
        public MainWindow()
        {
            Instance = this;
            LoadConfig();
            InitializeComponent();

            // System.Drawing.Icon carrega um HICON do Windows que precisa de chamadas manuais de GDI para liberar.
            // Carregamos o icone explicitamente a partir do arquivo .ico fisico para que o Dispose no exit 
            // limpe corretamente a memoria do tray sem afetar outros clientes do AssemblyIcon.
            try
            {
                // Aplicar dark titlebar nativo Windows 10/11 (DWMA_USE_IMMERSIVE_DARK_MODE)
                // Usa GetWindowHandle() em lugar de _hwnd para garantir que o handle foi criado,
                // e re-aplica no SourceInitialized para cobrir Win10 1903+ onde o attr pode ser
                // ignorado antes do handle estar disponivel.
                var titleBarHelper = new System.Windows.Interop.WindowInteropHelper(this);
                // Creates the native window handle now, before the window is shown. SetupHwndHook
                // and RegisterOverlayHotkey, called later in this constructor, read that handle
                // and would see zero without this call.
                titleBarHelper.EnsureHandle();
                ApplyDarkWindowTheme(titleBarHelper.Handle);
                // Applies the theme a second time once the HwndSource exists, as the comment above
                // describes.
                SourceInitialized += (s, e) =>
                {
                    ApplyDarkWindowTheme(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                };

                // Icon sources are tried in order: icon.ico next to the executable, then the
                // packed application resource, then the executable's associated icon, and
                // SystemIcons.Application when all of these yield nothing.
                string icoPath = Path.Combine(AppContext.BaseDirectory, "icon.ico");
                if (File.Exists(icoPath))
                {
                    _baseIcon = new System.Drawing.Icon(icoPath);
                }
                else
                {
                    // Tentar extrair do resource da aplicacao
                    try
                    {
                        var resourceInfo = System.Windows.Application.GetResourceStream(
                            new Uri("pack://application:,,,/icon.ico"));
                        if (resourceInfo?.Stream != null)
                        {
                            _baseIcon = new System.Drawing.Icon(resourceInfo.Stream);
                        }
                    }
                    catch { }

                    // Fallback para o icone do executavel
                    if (_baseIcon == null)
                    {
                        string processPath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
                        _baseIcon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                    }
                }
                // ExtractAssociatedIcon can return null, so the stock application icon stands in.
                TrayIcon.Icon = _baseIcon ?? SystemIcons.Application;
            }
            catch (Exception ex)
            {
                // Em caso de qualquer falha ao extrair, definir System.Drawing.SystemIcons.Application como fallback seguro
                try
                {
                    TrayIcon.Icon = System.Drawing.SystemIcons.Application;
                    // Failures are appended to a log file at the root of LocalApplicationData, the
                    // same file ShowReadyToast uses.
                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log");
                    System.IO.File.AppendAllText(logPath, $"[TrayIcon Error] {DateTime.Now}: {ex}\n");
                }
                catch { }
            }
            // A start in the tray never shows the window, so its grid never loads and the icon
            // would wait for that; it is created here, without slowing the process down.
            try { TrayIcon.ForceCreate(enablesEfficiencyMode: false); } catch { }
            SetupSingleInstanceWatcher();

            // Aplicar idioma no overlay ANTES de inicializar (FPS na tela precisa saber o idioma exibido)
            var initLang = !string.IsNullOrWhiteSpace(config?.Language) ? config.Language : DetectSystemLanguage();
            BrinoRio.Services.OverlayManager.Instance.SetLanguage(initLang);
            BrinoRio.Services.OverlayManager.Instance.Initialize();
            BrinoRio.Services.WallpaperManager.Instance.Initialize();
            // The tray menu gets the same language as the overlay, taken from the config or
            // detected when the config has none.
            UpdateTrayMenuLanguage(initLang);
            
            // Both calls depend on the handle created by EnsureHandle above; with no configured
            // hotkey, F10 is registered.
            SetupHwndHook();
            RegisterOverlayHotkey(config?.OverlayHotkey ?? "F10");
            if (Application.Current != null)
            {
                // Session ending is also caught through WM_QUERYENDSESSION and WM_ENDSESSION in
                // HwndMessageHook, so PrepareForShutdown can be reached more than once during one
                // logoff.
                Application.Current.SessionEnding += OnSessionEnding;
            }
        }

        /// <summary>Aplica modo escuro nativo do Windows na barra de titulo (DWMA_USE_IMMERSIVE_DARK_MODE).</summary>
        private static void ApplyDarkWindowTheme(IntPtr hwnd)
        {
            // A zero handle means no window exists yet, and none of the attributes can be set.
            if (hwnd == IntPtr.Zero) return;
            try
            {
                int trueVal = 1;
                // Win11 22000+ — atributo 20; Win10 1903-19043 — atributo 19
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref trueVal, sizeof(int));
                // The HRESULT of each DwmSetWindowAttribute call is ignored, so an attribute that
                // the running Windows build does not support is skipped and the remaining ones are
                // still applied.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref trueVal, sizeof(int));
                // Caption color #05070d → COLORREF bbggrr
                int captionColor = 0x0D0705;
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
                // Text color white
                int textColor = 0xFFFFFF;
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
                // Border color #1f2937 → COLORREF bbggrr
                int borderColor = 0x37291F;
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
            }
            catch { }
        }


        /// <summary>
        /// Fills config from disk, or with defaults, and applies startup migrations and defaults.
        /// Any exception discards whatever was read and leaves a fresh AppConfig in memory, without
        /// writing it.
        /// </summary>
        void LoadConfig()
        {
            try
            {
                // Ensure folder exists before reading
                string folder = Path.GetDirectoryName(configPath);
                // Creating the folder here lets the SaveConfig calls below and later write into
                // it.
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // A file that holds the JSON literal null deserializes to null and is replaced
                    // by defaults on the next line.
                    config = JsonSerializer.Deserialize<AppConfig>(json);
                }

                if (config == null) config = new AppConfig();

                // One-time migration: autostart is switched on, the flag stops the migration from
                // running again, and _pendingAutoStartSync asks SyncStartupStateWithWindowsAsync
                // to finish the Windows-side registration later.
                if (!config.AutoStartMigratedV2)
                {
                    config.AutoStart = true;
                    config.AutoStartMigratedV2 = true;
                    _pendingAutoStartSync = true;
                    SaveConfig();
                }

                // The detected language is set in memory only; it reaches disk on the next
                // SaveConfig.
                if (string.IsNullOrWhiteSpace(config.Language))
                {
                    config.Language = DetectSystemLanguage();
                }
                
                // Filling in SentinelSettings means later code can read config.SentinelSettings
                // without a null check.
                if (config.SentinelSettings == null)
                {
                    config.SentinelSettings = new SentinelConfig();
                }

                // Sincroniza flag estatica imediatamente para que PresentMonProvider.Start()
                // leia o valor correto mesmo antes da primeira chamada a SetupGameHistory().
                PresentMonProvider.EnableGameHistory = config.EnableGameHistory;

                // Limpeza one-shot de historico de jogos >30 dias.
                GameHistoryService.Instance.PurgeExpiredHistory(30);

                if (config != null)
                {
                    // Reset on every load, so the ready toast is shown at most once per process
                    // run, not once per install.
                    config.HasShownReadyToast = false;
                    // The install timestamp is written once; later loads keep the stored ticks.
                    if (config.FirstInstallUtcTicks == 0)
                    {
                        config.FirstInstallUtcTicks = DateTime.UtcNow.Ticks;
                        SaveConfig();
                    }
                    // A missing last-connection time starts at now but is not saved here.
                    if (config.LastClientConnectedUtcTicks == 0)
                    {
                        config.LastClientConnectedUtcTicks = DateTime.UtcNow.Ticks;
                    }

                    // The active theme is reported on each start, whenever one is stored.
                    if (!string.IsNullOrEmpty(config.ActiveTheme))
                    {
                        FirebaseTelemetryManager.Instance.ReportActiveTheme(config.ActiveTheme, null, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryLogger.LogDeduplicatedWarning("config_io",
                    $"LoadConfig failed: {ex.Message}", cooldownSeconds: 30);
                // Replaces any partially loaded config, so the rest of the window always works
                // with a non-null config.
                config = new AppConfig();
            }
        }

        /// <summary>
        /// Serializes the whole config to a .tmp file and then moves it over config.json. A crash
        /// during the write leaves the old file whole. Errors are logged with a 30-second
        /// deduplication cooldown and then swallowed.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                string json = JsonSerializer.Serialize(config);
                string tmp = configPath + ".tmp";
                File.WriteAllText(tmp, json);
                // The move with overwrite replaces the target in one step, so readers never see a
                // half-written config.json.
                File.Move(tmp, configPath, overwrite: true);
            }
            catch (Exception ex)
            {
                TelemetryLogger.LogDeduplicatedWarning("config_io",
                    $"SaveConfig failed: {ex.Message}", cooldownSeconds: 30);
            }
        }

        /// <summary>
        /// Inserts or replaces a theme in the CustomThemesListJson array, matched by its string
        /// "id" without regard to case. It changes config in memory only; callers save it. Input
        /// that is not a JSON object, or has no string id, is ignored.
        /// </summary>
        public void UpsertCustomThemeInConfig(string themeJson)
        {
            if (config == null || string.IsNullOrWhiteSpace(themeJson)) return;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(themeJson);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;

                // An id that is missing or is not a JSON string becomes "" and ends the method on
                // the next check.
                string id = doc.RootElement.TryGetProperty("id", out var idProp) && idProp.ValueKind == System.Text.Json.JsonValueKind.String
                    ? idProp.GetString() ?? "" : "";
                
                // Without an id a theme could never be matched for replacement or deletion, so it
                // is not stored.
                if (string.IsNullOrWhiteSpace(id)) return;

                var list = new System.Collections.Generic.List<System.Text.Json.JsonElement>();
                bool updated = false;

                if (!string.IsNullOrWhiteSpace(config.CustomThemesListJson))
                {
                    try
                    {
                        using var docList = System.Text.Json.JsonDocument.Parse(config.CustomThemesListJson);
                        if (docList.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var item in docList.RootElement.EnumerateArray())
                            {
                                // Every stored entry whose id matches is replaced by the new theme
                                // in its original position, so duplicates of one id are all
                                // overwritten. Entries that are not objects pass through
                                // unchanged.
                                if (item.ValueKind == System.Text.Json.JsonValueKind.Object &&
                                    item.TryGetProperty("id", out var existingId) &&
                                    existingId.ValueKind == System.Text.Json.JsonValueKind.String &&
                                    string.Equals(existingId.GetString(), id, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    // Clone copies the element out of the JsonDocument, which is
                                    // disposed at the end of its using scope.
                                    list.Add(doc.RootElement.Clone());
                                    updated = true;
                                }
                                else
                                {
                                    list.Add(item.Clone());
                                }
                            }
                        }
                    }
                    catch { }
                }

                // A theme id not yet in the list is placed at the front, so for example adding "b"
                // to ["a"] gives ["b","a"].
                if (!updated)
                {
                    list.Insert(0, doc.RootElement.Clone());
                }

                // If the stored list could not be parsed or was not an array, the list here holds
                // only the new theme, and that replaces the old value.
                config.CustomThemesListJson = System.Text.Json.JsonSerializer.Serialize(list);
            }
            catch { }
        }

        /// <summary>
        /// Removes every entry whose string id equals themeId without regard to case, and changes
        /// config in memory only. If the stored list fails to parse, the exception is swallowed and
        /// the config is left unchanged.
        /// </summary>
        public void DeleteCustomThemeFromConfig(string themeId)
        {
            if (config == null || string.IsNullOrWhiteSpace(themeId)) return;
            try
            {
                var list = new System.Collections.Generic.List<System.Text.Json.JsonElement>();
                if (!string.IsNullOrWhiteSpace(config.CustomThemesListJson))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(config.CustomThemesListJson);
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            // Entries that are not objects or have no string id are kept, because
                            // they can never match.
                            if (item.ValueKind != System.Text.Json.JsonValueKind.Object ||
                                !item.TryGetProperty("id", out var existingId) ||
                                existingId.ValueKind != System.Text.Json.JsonValueKind.String ||
                                !string.Equals(existingId.GetString(), themeId, System.StringComparison.OrdinalIgnoreCase))
                            {
                                list.Add(item.Clone());
                            }
                        }
                    }
                }
                // An empty or non-array stored value is saved back as "[]".
                config.CustomThemesListJson = System.Text.Json.JsonSerializer.Serialize(list);
            }
            catch { }
        }

        /// <summary>
        /// Takes a base64 data URI from background.imageUri, writes its bytes to the image cache
        /// and returns the theme JSON with that field set to a short cache path. JSON without such
        /// a field is returned unchanged, and any exception, such as bad base64 or a non-string
        /// value, also returns the input unchanged.
        /// </summary>
        private string ProcessAndPersistThemeBackgroundImage(string rawThemeJson)
        {
            if (string.IsNullOrWhiteSpace(rawThemeJson)) return rawThemeJson;
            try
            {
                var root = System.Text.Json.Nodes.JsonNode.Parse(rawThemeJson);
                if (root == null) return rawThemeJson;

                var background = root["background"];
                if (background == null) return rawThemeJson;

                var imageUriNode = background["imageUri"];
                if (imageUriNode == null) return rawThemeJson;

                // GetValue<string> throws when imageUri is not a JSON string, which sends control
                // to the catch and returns the raw JSON.
                string imageUri = imageUriNode.GetValue<string>() ?? "";
                if (!imageUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    return rawThemeJson;

                // For "data:image/png;base64,AAAA" the marker starts at index 15, so the payload
                // read below starts at index 22, which is 15 plus the 7 characters of "base64,",
                // and is "AAAA".
                int base64Idx = imageUri.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                if (base64Idx < 0) return rawThemeJson;

                string base64Data = imageUri.Substring(base64Idx + 7).Trim();
                byte[] imageBytes = Convert.FromBase64String(base64Data);

                string themeId = root["id"]?.GetValue<string>() ?? "custom_theme";
                // Invalid filename characters are removed by splitting on them and joining the
                // pieces, so an id of "my/theme" gives "mytheme". A theme with no id uses
                // "custom_theme".
                string saneFilename = string.Concat(themeId.Split(Path.GetInvalidFileNameChars()));

                // Images are cached under a "DraneDex" folder, which is separate from the
                // "BrinoRio" folder that holds config.json.
                string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex", "cache", "images");
                if (!Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);

                // The .jpg extension is used whatever image type the data URI declares.
                string targetFilename = $"custom_bg_{saneFilename}.jpg";
                string targetPath = Path.Combine(cacheDir, targetFilename);
                // A later theme with the same sanitized id overwrites this file.
                File.WriteAllBytes(targetPath, imageBytes);

                // Swap to low-heap loopback URL
                background["imageUri"] = $"/cache/images/{targetFilename}";
                // The returned JSON carries "/cache/images/custom_bg_mytheme.jpg" in place of the
                // base64 data, so the stored config holds a short path and not the image itself.
                return root.ToJsonString();
            }
            catch (Exception)
            {
                return rawThemeJson;
            }
        }

        /// <summary>
        /// Stores and activates a user theme, then pushes it to the page, the wallpaper manager and
        /// the web state. When config is null or the JSON is blank, nothing is stored, but the
        /// wallpaper and state steps still run.
        /// </summary>
        public void SetActiveCustomTheme(string themeJson)
        {
            if (config != null && !string.IsNullOrWhiteSpace(themeJson))
            {
                // The image is moved to disk first, so the saved list and the active theme both
                // hold the short cache path.
                themeJson = ProcessAndPersistThemeBackgroundImage(themeJson);
                UpsertCustomThemeInConfig(themeJson);
                config.ActiveCustomThemeJson = themeJson;
                config.ActiveTheme = "custom_user_theme";
                config.ActiveWebTheme = "custom_user_theme";
                SaveConfig();
            }

            try
            {
                // Messages are only posted once CoreWebView2 exists; before that, the page gets
                // the theme through SendStateToWeb or later state pushes.
                if (webView != null && webView.CoreWebView2 != null && !string.IsNullOrWhiteSpace(themeJson))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(themeJson);
                    // The theme is embedded as a JSON object under "payload", so the page receives
                    // {type:"ACTIVE_USER_THEME", payload:{...}} and not a string it must parse
                    // again.
                    string payloadJson = System.Text.Json.JsonSerializer.Serialize(new { type = "ACTIVE_USER_THEME", payload = doc.RootElement });
                    webView.CoreWebView2.PostWebMessageAsJson(payloadJson);
                }
            }
            catch { }

            try
            {
                // Failures in the wallpaper or state step are swallowed, so the saved config stays
                // as written above.
                BrinoRio.Services.WallpaperManager.Instance?.ApplyCustomTheme(themeJson);
                SendStateToWeb();
            }
            catch { }
        }


        /// <summary>
        /// Flips the start-minimized flag and saves it right away.
        /// </summary>
        void ToggleStartMinimized()
        {
            config.StartMinimized = !config.StartMinimized;
            SaveConfig();
        }

        /// <summary>
        /// Computes the new state from the current one, applies it to Windows, and only then
        /// records it in the config and saves.
        /// </summary>
        void ToggleAutostart()
        {
            // With a loaded config this is simply the inverse of config.AutoStart.
            bool newState = !IsAutoStartEnabled();
            SetAutoStart(newState, true);
            config.AutoStart = newState;
            SaveConfig();
        }

        /// <summary>
        /// Answers from config.AutoStart when a config exists; the Run registry key is read only
        /// when config is null.
        /// </summary>
        private bool IsAutoStartEnabled()
        {
            if (config != null) return config.AutoStart;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key != null && key.GetValue(appName) != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Applies autostart in three independent steps, each in its own try: the current user's
        /// Run key, the packaged startup task, and, for an administrator, gaming mode. A failure in
        /// one step does not stop the next.
        /// </summary>
        void SetAutoStart(bool enable, bool userInitiated = false)
        {
            // 1. Registro do Usuario Atual (Garante adocao imediata no Windows para ON/OFF)
            try
            {
                // Executable path fallbacks: the stable path from ElevationBootstrapper, then the
                // main module of the current process.
                string? exePath = BrinoRio.Core.Bootstrap.ElevationBootstrapper.GetStableExePath();
                if (exePath == null)
                {
                    exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                }

                // When running under the dotnet.exe host, the Run entry points to BrinoRio.exe in
                // the base directory and not to the host.
                if (string.IsNullOrEmpty(exePath) || exePath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                {
                    exePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BrinoRio.exe");
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        // The registered command quotes the path and adds --minimized, so an
                        // autostart launch starts without showing the window.
                        if (enable)
                            key.SetValue(appName, $"\"{exePath}\" --minimized");
                        else
                            key.DeleteValue(appName, false);

                        // After a disable, the value is read back and deleted a second time if it
                        // still names the install folder's executable.
                        string val = key.GetValue(appName) as string;
                        if (!enable && !string.IsNullOrEmpty(val) && val.Contains(@"\DraneDex Server\BrinoRio.exe", StringComparison.OrdinalIgnoreCase))
                            key.DeleteValue(appName, false);
                    }
                }
            }
            catch { }

            // 2. StartupTask do pacote (MMCSS Games priority)
            try
            {
                // SetMsixStartupTask is async void, so this step does not wait for the startup
                // task to change.
                SetMsixStartupTask(enable, userInitiated);
            }
            catch { }

            try
            {
                // Gaming mode is only changed for an administrator, and the task is started
                // without being awaited, so this method returns before it finishes.
                bool isAdmin = new System.Security.Principal.WindowsPrincipal(
                    System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                if (isAdmin)
                {
                    var elevator = new BrinoRio.Core.Bootstrap.ElevationBootstrapper();
                    if (enable)
                        System.Threading.Tasks.Task.Run(async () => await elevator.EnableGamingModeAsync());
                    else
                        System.Threading.Tasks.Task.Run(async () => await elevator.DisableGamingModeAsync());
                }
            }
            catch { }
        }

        /// <summary>
        /// Enables or disables the packaged startup task named BrinoRioStartupTask and keeps
        /// _pendingAutoStartSync in step. Because it is async void, callers cannot await it, and
        /// its own catch is the only thing that sees its errors.
        /// </summary>
        private async void SetMsixStartupTask(bool enable, bool userInitiated = false)
        {
            try
            {
                // A null result means no such startup task exists, and the method stops.
                var startupTask = await StartupTask.GetAsync("BrinoRioStartupTask");
                if (startupTask == null) return;

                if (enable)
                {
                    // Enabling is only requested from the two Disabled states; Enabled and
                    // DisabledByPolicy go to the else branch and clear the pending flag.
                    if (startupTask.State == StartupTaskState.Disabled || startupTask.State == StartupTaskState.DisabledByUser)
                    {
                        var result = await startupTask.RequestEnableAsync();
                        // Still disabled after the request means Windows did not enable the task.
                        if (result == StartupTaskState.Disabled || result == StartupTaskState.DisabledByUser)
                        {
                            // A user toggle gets a message box and opens the startup apps settings
                            // page; a background call only marks the sync as pending.
                            if (userInitiated)
                            {
                                System.Windows.MessageBox.Show(
                                    "Para ativar a Inicialização Automática com MMCSS Games Priority, vá em:\nConfigurações do Windows > Aplicativos > Inicializar, e ative o DraneDex Server.",
                                    "DraneDex Server",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Information);

                                var startupAppsSettings = new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps")
                                {
                                    UseShellExecute = true
                                };
                                System.Diagnostics.Process.Start(startupAppsSettings);
                            }
                            else
                            {
                                // Picked up by SyncStartupStateWithWindowsAsync, which retries the
                                // enable later.
                                _pendingAutoStartSync = true;
                            }
                        }
                        else
                        {
                            _pendingAutoStartSync = false;
                        }
                    }
                    else
                    {
                        _pendingAutoStartSync = false;
                    }
                }
                else
                {
                    // Disabling clears any pending enable, so a later sync will not turn the task
                    // back on.
                    _pendingAutoStartSync = false;
                    if (startupTask.State != StartupTaskState.Disabled)
                        startupTask.Disable();
                }
            }
            catch { }
        }

        // Sincroniza o estado da config com o que o Windows realmente registrou.
        // Chamado no Initialized (UI thread) apos inicializacao da WebView2.
        // O Windows pode exigir aprovacao do usuario em Configuracoes > Apps > Inicializar
        // mesmo apos StartupTask.Enable() retornar sucesso.
        private async Task SyncStartupStateWithWindowsAsync()
        {
            // Any failure, including an unavailable startup task, is swallowed and the config is
            // left unchanged.
            try
            {
                var startupTask = await StartupTask.GetAsync("BrinoRioStartupTask");
                if (startupTask == null) return;

                var state = startupTask.State;

                // Exigir Administrador para autostart — sem elevação o agendamento falha.
                bool isAdmin = new System.Security.Principal.WindowsPrincipal(
                    System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

                // Without administrator rights autostart is treated as unwanted; the config only
                // changes in the branches below that write it.
                bool wantAutoStart = config.AutoStart;
                if (!isAdmin && wantAutoStart)
                {
                    wantAutoStart = false;
                }

                // The task is enabled, but autostart is unwanted while the config still says on.
                // This happens for a non-administrator, so the config is switched off to match.
                // The task itself is left enabled.
                if (state == StartupTaskState.Enabled)
                {
                    // Windows registrou e o usuario aprovou. Garantimos que o estado
                    // no JSON espelhe o sistema operacional.
                    if (!wantAutoStart && config.AutoStart)
                    {
                        config.AutoStart = false;
                        SaveConfig();
                    }
                }
                else if (state == StartupTaskState.Disabled && wantAutoStart && _pendingAutoStartSync)
                {
                    // Sincronizacao pendente: limpa a flag e tenta habilitar novamente agora.
                    _pendingAutoStartSync = false;
                    // Called without awaiting; because userInitiated is false, a second refusal
                    // only sets the pending flag again.
                    SetMsixStartupTask(true, userInitiated: false);
                }
                else if (state == StartupTaskState.DisabledByUser
                      || state == StartupTaskState.DisabledByPolicy)
                {
                    // O usuario bloqueou ou a politica de grupo desabilitou.
                    if (config.AutoStart)
                    {
                        config.AutoStart = false;
                        SaveConfig();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Attaches HwndMessageHook to this window's HwndSource. It needs the handle already made
        /// by EnsureHandle in the constructor; with a zero handle, no hook is added.
        /// </summary>
        void SetupHwndHook()
        {
            try
            {
                var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
                // Stored in _hwnd so RegisterOverlayHotkey and UnregisterOverlayHotkey use the
                // same handle.
                _hwnd = interopHelper.Handle;
                if (_hwnd != IntPtr.Zero)
                {
                    var source = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
                    source?.AddHook(HwndMessageHook);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Hotkey] Erro ao adicionar HwndHook: {ex.Message}");
            }
        }

        /// <summary>
        /// Routes the window messages this class cares about and returns zero for all others, so
        /// WPF handles them as usual.
        /// </summary>
        IntPtr HwndMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // Only the overlay hotkey id is acted on; other WM_HOTKEY ids are left unhandled.
                if (wParam.ToInt32() == OVERLAY_HOTKEY_ID)
                {
                    try
                    {
                        BrinoRio.Services.OverlayManager.Instance.ToggleOverlay();
                        SendStateToWeb();
                    }
                    catch { }
                    handled = true;
                }
            }
            else if (msg == WM_DISPLAYCHANGE)
            {
                try
                {
                    BrinoRio.Services.WallpaperManager.Instance.UpdateScreens();
                    SendStateToWeb();
                }
                catch { }
            }
            else if (msg == WM_QUERYENDSESSION)
            {
                try
                {
                    _isExiting = true;
                    PrepareForShutdown();
                }
                catch { }
                handled = true;
                // Returning 1 to WM_QUERYENDSESSION lets the session end, after shutdown
                // preparation has run.
                return new IntPtr(1);
            }
            else if (msg == WM_ENDSESSION)
            {
                // A non-zero wParam means the session is really ending. A zero wParam means it was
                // cancelled, and nothing is prepared.
                if (wParam != IntPtr.Zero)
                {
                    try
                    {
                        _isExiting = true;
                        PrepareForShutdown();
                    }
                    catch { }
                }
                handled = true;
                // WM_ENDSESSION expects zero once processed.
                return IntPtr.Zero;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Marks the window as exiting and prepares for shutdown when WPF reports a logoff or
        /// shutdown, in addition to the raw messages in HwndMessageHook.
        /// </summary>
        void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            try
            {
                _isExiting = true;
                PrepareForShutdown();
            }
            catch { }
        }

        /// <summary>
        /// Replaces the current global overlay hotkey with the one described by hotkeyStr. It
        /// returns true on success, or when the string is empty or "none" and no hotkey is wanted.
        /// It returns false when there is no handle or the string cannot be parsed, and in that
        /// case the old hotkey has already been removed.
        /// </summary>
        public bool RegisterOverlayHotkey(string hotkeyStr)
        {
            try
            {
                if (_hwnd == IntPtr.Zero)
                {
                    _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                }

                // A window without a native handle cannot own a hotkey.
                if (_hwnd == IntPtr.Zero) return false;

                // Desregistra se ja houver alguma coisa na memoria do Windows
                UnregisterOverlayHotkey();

                // "none" or an empty string leaves no hotkey registered and counts as success.
                if (string.IsNullOrWhiteSpace(hotkeyStr) || hotkeyStr.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // For "Ctrl+Shift+F10" the parser gives modifiers 0x4006 and vk 0x79, so
                // RegisterHotKey is first called with MOD_NOREPEAT included.
                if (ParseHotkeyString(hotkeyStr, out uint modifiers, out uint vk))
                {
                    bool success = RegisterHotKey(_hwnd, OVERLAY_HOTKEY_ID, modifiers, vk);
                    if (!success)
                    {
                        // Se falhar por MOD_NOREPEAT ser nao-suportado em versoes antigas, tenta sem ele
                        success = RegisterHotKey(_hwnd, OVERLAY_HOTKEY_ID, modifiers & ~MOD_NOREPEAT, vk);
                    }
                    // The flag follows the result, so a failed registration is never unregistered
                    // later.
                    _isHotkeyRegistered = success;
                    return success;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Hotkey] Erro ao registrar hotkey {hotkeyStr}: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Removes the overlay hotkey if one is registered under this window's handle; the flag is
        /// cleared only after the Win32 call.
        /// </summary>
        public void UnregisterOverlayHotkey()
        {
            try
            {
                if (_hwnd != IntPtr.Zero && _isHotkeyRegistered)
                {
                    UnregisterHotKey(_hwnd, OVERLAY_HOTKEY_ID);
                    _isHotkeyRegistered = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns strings such as "Ctrl+Alt+K" or "Shift F5" into RegisterHotKey modifier flags and
        /// a virtual-key code. Parts may be separated by '+' or spaces and compared without regard
        /// to case. It returns false when no key part is left or the key is not recognised.
        /// </summary>
        bool ParseHotkeyString(string hotkeyStr, out uint modifiers, out uint vk)
        {
            modifiers = MOD_NOREPEAT; // Sempre usar MOD_NOREPEAT para evitar disparos em loop ao segurar tecla
            vk = 0;
            if (string.IsNullOrWhiteSpace(hotkeyStr)) return false;

            // Empty pieces are dropped, so "Ctrl++A" gives the parts "Ctrl" and "A".
            string[] parts = hotkeyStr.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;

            string keyPart = "";
            // Every part that is not a modifier overwrites keyPart, so with "A+B" only B is used
            // as the key.
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim().ToUpperInvariant();
                if (p == "CTRL" || p == "CONTROL") modifiers |= MOD_CONTROL;
                else if (p == "SHIFT") modifiers |= MOD_SHIFT;
                else if (p == "ALT") modifiers |= MOD_ALT;
                else if (p == "WIN" || p == "WINDOWS") modifiers |= MOD_WIN;
                else keyPart = p;
            }

            // A string with only modifiers, such as "Ctrl+Shift", has no key and fails.
            if (string.IsNullOrEmpty(keyPart)) return false;

            // F1 a F24
            if (keyPart.StartsWith("F") && int.TryParse(keyPart.Substring(1), out int fnNum))
            {
                if (fnNum >= 1 && fnNum <= 24)
                {
                    // F-keys are consecutive virtual-key codes, so F10 gives 0x70 + 9 = 0x79.
                    // Numbers outside 1 to 24 fall through to the checks below.
                    vk = (uint)(0x70 + (fnNum - 1)); // VK_F1 é 0x70
                    return true;
                }
            }

            // Letras e Numeros unicos
            if (keyPart.Length == 1)
            {
                char c = keyPart[0];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    // For example "Alt+K" gives vk 0x4B, the code of 'K', and "Ctrl+5" gives 0x35.
                    vk = (uint)c; // Letras maiusculas e numeros no VK_ corresponde ao seu respectivo valor ASCII
                    return true;
                }
            }

            // Teclas especiais nomeadas
            switch (keyPart)
            {
                // Named keys with short aliases map to fixed virtual-key codes; the backquote and
                // tilde share one key.
                case "INSERT":
                case "INS": vk = 0x2D; return true;
                case "DELETE":
                case "DEL": vk = 0x2E; return true;
                case "HOME": vk = 0x24; return true;
                case "END": vk = 0x23; return true;
                case "PAGEUP":
                case "PGUP": vk = 0x21; return true;
                case "PGDN":
                case "PAGEDOWN": vk = 0x22; return true;
                case "PAUSE": vk = 0x13; return true;
                case "PRTSC":
                case "PRINTSCREEN": vk = 0x2C; return true;
                case "SCROLLLOCK": vk = 0x91; return true;
                case "NUMLOCK": vk = 0x90; return true;
                case "BACKQUOTE":
                case "`":
                case "~": vk = 0xC0; return true;
                default:
                    // Tenta mapear teclas estendidas de System.Windows.Input.Key (como OemPlus, OemMinus, Space, Tab, Enter)
                    if (Enum.TryParse(keyPart, true, out System.Windows.Input.Key wpfKey))
                    {
                        // A name that parses as a WPF Key but has no virtual-key code gives 0 and
                        // the method returns false.
                        int virtualKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(wpfKey);
                        if (virtualKey > 0)
                        {
                            vk = (uint)virtualKey;
                            return true;
                        }
                    }
                    break;
            }

            return false;
        }

        // =====================================================================
        // NOTIFICACAO NATIVA DE BOAS-VINDAS (Windows Toast)
        // =====================================================================
        public void ShowReadyToast()
        {
            // Skipped when there is no config or the toast was already shown during this run;
            // LoadConfig resets the flag on every start.
            if (config == null || config.HasShownReadyToast) return;

            try
            {
                // Unlike DetectSystemLanguage, this falls back to the raw UI culture code, and any
                // code not listed below gets the Portuguese text.
                string langCode = (!string.IsNullOrEmpty(config.Language)
                    ? config.Language
                    : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).ToLowerInvariant();

                string title, message, buttonText;
                switch (langCode)
                {
                    case "en":
                        title = "✔ DraneDex is ready";
                        message = "Open a game to start monitoring.";
                        buttonText = "Open Server";
                        break;
                    case "es":
                        title = "✔ DraneDex está listo";
                        message = "Abre un juego para iniciar el monitoreo.";
                        buttonText = "Abrir Servidor";
                        break;
                    case "fr":
                        title = "✔ DraneDex est prêt";
                        message = "Ouvrez un jeu pour démarrer le suivi.";
                        buttonText = "Ouvrir le Serveur";
                        break;
                    case "pl":
                        title = "✔ DraneDex jest gotowy";
                        message = "Otwórz grę, aby rozpocząć monitorowanie.";
                        buttonText = "Otwórz Serwer";
                        break;
                    case "ru":
                        title = "✔ DraneDex готов";
                        message = "Запустите игру, чтобы начать мониторинг.";
                        buttonText = "Открыть Сервер";
                        break;
                    default:
                        title = "✔ DraneDex está pronto";
                        message = "Abra um jogo para iniciar o monitoramento.";
                        buttonText = "Abrir Servidor";
                        break;
                }

                // Constrói o Toast Nativo do Windows com botão interativo
                new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                    .AddText(title)
                    .AddText(message)
                    .AddButton(new Microsoft.Toolkit.Uwp.Notifications.ToastButton()
                        .SetContent(buttonText)
                        .AddArgument("action", "openServer")
                        .SetBackgroundActivation())
                    .Show();

                // Previne adicoes duplas em caso de re-inicializacoes
                Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;
                // Removing the handler before adding it keeps a single subscription when this
                // method runs more than once.
                Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

                // Grava no config para nao repetir
                config.HasShownReadyToast = true;
                // The flag is set only after the toast was shown, so a failure leaves it false and
                // a later call can try again.
                SaveConfig();
            }
            catch (Exception ex)
            {
                // Errors are appended to the same log file the constructor uses for tray icon
                // failures.
                try
                {
                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex_ui_error.log");
                    System.IO.File.AppendAllText(logPath, $"[Toast Error] {DateTime.Now}: {ex}\n");
                }
                catch { }
            }
        }
    }
}
