using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Core; // Por causa do CoreWebView2
using Microsoft.Web.WebView2.Wpf; // Por causa do WebView2

namespace BrinoRio;

public partial class WallpaperWindow : Window
{
    /// <summary>
    /// _isDisposing and _isDisposed make every entry point a no-op once teardown has started.
    /// </summary>
    private bool _isInitialized = false;
    private bool _isDisposing = false;
    private bool _isDisposed = false;

    private EventHandler<CoreWebView2NavigationCompletedEventArgs>? _navigationCompletedHandler;

    /// <summary>
    /// Kept so the navigation handler can reapply them after every reload. An empty theme means
    /// nothing is reapplied.
    /// </summary>
    private string _pendingTheme = string.Empty;
    private string _pendingLang = "pt";

    public WallpaperWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void, so callers cannot await it. Init errors are caught and written to the console;
    /// later calls only navigate.
    /// </summary>
    public async void InitializeOrNavigate(string url, string theme, string lang)
    {
        if (_isDisposed || _isDisposing) return;

        _pendingTheme = theme;
        _pendingLang = lang;

        if (!_isInitialized)
        {
            try
            {
                // A dedicated user data folder keeps this WebView2 profile under the app's own
                // LocalApplicationData folder.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "WebView2_Wallpaper");
                if (!Directory.Exists(userDataFolder)) Directory.CreateDirectory(userDataFolder);

                // Cria o Environment
                var options = new CoreWebView2EnvironmentOptions();
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);

                // The window can close during any await. These checks stop work on a control that
                // SafeDispose has already torn down.
                if (_isDisposed || _isDisposing) return;

                await WallpaperWebView.EnsureCoreWebView2Async(env);
                
                if (_isDisposed || _isDisposing) return;

                // Oculta barra de status, menus de contexto e DevTools
                WallpaperWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WallpaperWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WallpaperWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                WallpaperWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // The theme pictures lie on disk outside what the server serves; each folder gets
                // a host of its own, mapped before the first navigation. DenyCors lets the page
                // show them as images but not read them from script.
                foreach (var (host, folder) in PictureFolders())
                {
                    if (Directory.Exists(folder)) WallpaperWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.DenyCors);
                }

                // Handler de navegação concluída
                _navigationCompletedHandler = (s, e) =>
                {
                    // Runs after every successful navigation, reloads included. Page state is lost
                    // on reload, so theme, resolution, sensor and custom settings and the pause
                    // are all pushed again.
                    if (e.IsSuccess && !string.IsNullOrEmpty(_pendingTheme) && !_isDisposed && !_isDisposing)
                    {
                        // Restaura de imediato escala, contorno e fundo após recarregamento da navegação
                        BrinoRio.Services.WallpaperManager.Instance.ReassertWallpaperBounds();
                        ApplyTheme(_pendingTheme, _pendingLang);
                        ApplyWallpaperSettings();
                    }
                };
                // Kept in a field so SafeDispose can detach this exact delegate.
                WallpaperWebView.NavigationCompleted += _navigationCompletedHandler;

                // Must be set before Navigate. The handler's ExecuteScript calls check
                // _isInitialized and would otherwise do nothing.
                _isInitialized = true;
                
                // Reafirma bordas e grid/stretch da janela IMEDIATAMENTE antes de carregar o HTML
                BrinoRio.Services.WallpaperManager.Instance.ReassertWallpaperBounds();
                
                WallpaperWebView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WallpaperWindow] Erro ao inicializar WebView2 do Wallpaper: " + ex.Message);
            }
        }
        else
        {
            // The existing handler reapplies the pending theme after this navigation completes.
            if (WallpaperWebView.CoreWebView2 != null)
            {
                WallpaperWebView.CoreWebView2.Navigate(url);
            }
        }
    }

    /// <summary>
    /// Pushes WallpaperManager's resolution, sensor and custom overlay settings and its pause to
    /// the page. Runs after every navigation and whenever WallpaperManager changes a setting.
    /// </summary>
    public void ApplyWallpaperSettings()
    {
        // Each call is guarded by typeof, so a page without the function ignores
        // it instead of throwing.
        ExecuteScript($"if (typeof window.applyWallpaperResolution === 'function') window.applyWallpaperResolution('{BrinoRio.Services.WallpaperManager.Instance.Resolution}'); else if (typeof applyWallpaperResolution === 'function') applyWallpaperResolution('{BrinoRio.Services.WallpaperManager.Instance.Resolution}');");
        ExecuteScript($"if (typeof window.applyWallpaperSensorScale === 'function') window.applyWallpaperSensorScale('{BrinoRio.Services.WallpaperManager.Instance.SensorScale}');");
        ExecuteScript($"if (typeof window.applyWallpaperSensorPosition === 'function') window.applyWallpaperSensorPosition('{BrinoRio.Services.WallpaperManager.Instance.SensorPosition}');");

        // An empty CustomMetricsJson becomes "{}" so the last argument is still a
        // valid object literal.
        string customMetricsJson = string.IsNullOrWhiteSpace(BrinoRio.Services.WallpaperManager.Instance.CustomMetricsJson) ? "{}" : BrinoRio.Services.WallpaperManager.Instance.CustomMetricsJson;
        string customScript = $"if (typeof window.applyCustomWallpaperConfig === 'function') window.applyCustomWallpaperConfig('{BrinoRio.Services.WallpaperManager.Instance.CustomOverlayStyle}', '{BrinoRio.Services.WallpaperManager.Instance.CustomOverlayPosition}', '{BrinoRio.Services.WallpaperManager.Instance.CustomColor}', '{BrinoRio.Services.WallpaperManager.Instance.CustomBgStyle}', {(BrinoRio.Services.WallpaperManager.Instance.CustomShowFps ? "true" : "false")}, {BrinoRio.Services.WallpaperManager.Instance.CustomX.ToString(CultureInfo.InvariantCulture)}, {BrinoRio.Services.WallpaperManager.Instance.CustomY.ToString(CultureInfo.InvariantCulture)}, '{BrinoRio.Services.WallpaperManager.Instance.CustomShadowStyle}', {customMetricsJson});";
        ExecuteScript(customScript);
        SetPaused(BrinoRio.Services.WallpaperManager.Instance.IsAnimationPaused);
    }

    /// <summary>
    /// Values are stored even before init, so the first completed navigation applies them.
    /// </summary>
    public void ApplyTheme(string theme, string lang)
    {
        _pendingTheme = theme;
        _pendingLang = lang;

        if (_isInitialized && WallpaperWebView.CoreWebView2 != null)
        {
            string picture = PictureUrl(theme);
            string script = $@"
                    if (typeof window.applyTheme === 'function') window.applyTheme('{theme}', '{picture}');
                    else if (typeof applyTheme === 'function') applyTheme('{theme}', '{picture}');
                    if (typeof window.applyLanguage === 'function') window.applyLanguage('{lang}');
                    else if (typeof applyLanguage === 'function') applyLanguage('{lang}');
                ";
            // Fire-and-forget: the script result and any script error are never observed.
            WallpaperWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    /// <summary>
    /// The folders GetThemeWallpaperPath looks in (the app's assets, the app's data folder that
    /// holds the uploaded picture, the working directory's wallpapers), each with the virtual host
    /// that reaches it. The data folder exists before the mapping: the WebView2 profile is in it.
    /// </summary>
    private static (string Host, string Folder)[] PictureFolders() => new[]
    {
        ("app.brinorio.example", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "assets")),
        ("data.brinorio.example", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio")),
        ("cwd.brinorio.example", Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "assets", "wallpapers"))
    };

    /// <summary>
    /// The URL of the theme's picture (the one DesktopWallpaperService sets as the Windows
    /// wallpaper), or empty when it has none. The file time in the query makes a new upload under
    /// the same name load again.
    /// </summary>
    private static string PictureUrl(string theme)
    {
        string? path = BrinoRio.Services.DesktopWallpaperService.Instance.GetThemeWallpaperPath(theme);
        if (path == null) return string.Empty;
        foreach (var (host, folder) in PictureFolders())
        {
            string relative = Path.GetRelativePath(folder, path);
            if (relative.StartsWith("..") || Path.IsPathRooted(relative)) continue;
            string urlPath = string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
            return $"https://{host}/{urlPath}?v={File.GetLastWriteTimeUtc(path).Ticks}";
        }
        return string.Empty;
    }

    /// <summary>
    /// Empty or whitespace JSON is ignored and leaves the pending theme unchanged.
    /// </summary>
    public void ApplyCustomTheme(string themeJson)
    {
        if (string.IsNullOrWhiteSpace(themeJson)) return;
        // On reload the handler calls ApplyTheme("custom_user_theme", lang); the JSON itself is
        // not re-sent.
        _pendingTheme = "custom_user_theme"; // Marca como ativo para reaplicar na navegação

        if (_isInitialized && WallpaperWebView.CoreWebView2 != null)
        {
            try
            {
                // The theme goes out two ways: as a web message {type: "ACTIVE_USER_THEME",
                // payload}, and as a direct function call below. Invalid JSON makes Parse throw,
                // which skips only the message.
                string themeEnvelopeJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    type = "ACTIVE_USER_THEME",
                    payload = System.Text.Json.JsonDocument.Parse(themeJson).RootElement
                });
                WallpaperWebView.CoreWebView2.PostWebMessageAsJson(themeEnvelopeJson);
            }
            catch { }

            string script = $@"
                    if (typeof applyCustomUserTheme === 'function') {{
                        try {{ applyCustomUserTheme({themeJson}); }} catch(e) {{}}
                    }}
                ";
            WallpaperWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    public void SetPaused(bool isPaused)
    {
        if (_isInitialized && WallpaperWebView.CoreWebView2 != null)
        {
            string script = "if (typeof window.setWallpaperPaused === 'function') window.setWallpaperPaused(" + (isPaused ? "true" : "false") + ");";
            WallpaperWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    public void ExecuteScript(string script)
    {
        if (!_isDisposed && !_isDisposing && _isInitialized && WallpaperWebView.CoreWebView2 != null && !string.IsNullOrWhiteSpace(script))
        {
            WallpaperWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    /// <summary>
    /// Idempotent. The flags are set in finally, so even a failed step leaves the window marked
    /// disposed and a second call returns at once.
    /// </summary>
    public void SafeDispose()
    {
        if (_isDisposed || _isDisposing) return;
        _isDisposing = true;

        try
        {
            if (WallpaperWebView != null)
            {
                if (_navigationCompletedHandler != null)
                {
                    try
                    {
                        WallpaperWebView.NavigationCompleted -= _navigationCompletedHandler;
                    }
                    catch { }
                    _navigationCompletedHandler = null;
                }

                try
                {
                    // Stop halts any pending navigation before the control is disposed.
                    WallpaperWebView.CoreWebView2?.Stop();
                }
                catch { }

                try
                {
                    WallpaperWebView.Dispose();
                }
                catch { }

                try
                {
                    GC.SuppressFinalize(WallpaperWebView);
                }
                catch { }
            }
        }
        catch { }
        finally
        {
            _isDisposed = true;
            _isDisposing = false;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        SafeDispose();
    }
}
