using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BrinoRio.Services
{
    /// <summary>
    /// Owns the live desktop wallpaper: the persisted WallpaperState, one WallpaperWindow per
    /// target screen behind the desktop icons, the Windows wallpaper underneath (backed up, set
    /// and restored through DesktopWallpaperService) and the translucent taskbar.
    /// Everything but SetPaused runs on the UI thread.
    /// </summary>
    public class WallpaperManager
    {
        private static readonly Lazy<WallpaperManager> _instance = new Lazy<WallpaperManager>(() => new WallpaperManager());
        public static WallpaperManager Instance => _instance.Value;

        private const string CustomUserTheme = "custom_user_theme";
        private const int PreviewSeconds = 30;
        // Longest side of an uploaded image, as the bundled *_4k.png wallpapers.
        private const int MaxImageSide = 3840;
        private const int ImageSideMultiple = 16;

        private readonly WallpaperState _state;

        /// <summary>
        /// Null while no wallpaper window is on the desktop. Bounds are in screen coordinates.
        /// </summary>
        private List<(WallpaperWindow Window, RECT Bounds)>? _windows;
        private DispatcherTimer? _previewTimer;
        private volatile bool _pausedForGame;

        private WallpaperManager()
        {
            _state = WallpaperState.Load();
        }

        public bool IsWallpaperEnabled => _state.Enabled;
        public string ActiveTheme => _state.ActiveTheme;
        public string Resolution => _state.Resolution;
        /// <summary>
        /// The panel sets these two just before UpdateCustomOverlayAndApply, which saves and
        /// applies them.
        /// </summary>
        public string MultiMonitorMode { get => _state.MultiMonitorMode; set => _state.MultiMonitorMode = value; }
        public string TargetMonitor { get => _state.TargetMonitor; set => _state.TargetMonitor = value; }
        public string SensorScale => _state.SensorScale;
        public string SensorPosition => _state.SensorPosition;
        public string CustomOverlayStyle => _state.CustomOverlayStyle;
        public string CustomOverlayPosition => _state.CustomOverlayPosition;
        public string CustomColor => _state.CustomColor;
        public string CustomBgStyle => _state.CustomBgStyle;
        public bool CustomShowFps => _state.CustomShowFps;
        public double CustomX => _state.CustomX;
        public double CustomY => _state.CustomY;
        public string CustomShadowStyle => _state.CustomShadowStyle;
        public string CustomMetricsJson => _state.CustomMetricsJson;
        public string? OriginalWallpaperPath => _state.OriginalWallpaperPath;

        /// <summary>
        /// Paused by the user from the panel. A running game pauses the page as well (SetPaused)
        /// without changing this flag.
        /// </summary>
        public bool IsPaused { get; private set; }

        /// <summary>
        /// Whether the pages should stand still: paused by the user or by a running game. A page
        /// forgets it on every navigation, so WallpaperWindow pushes it again after each one.
        /// </summary>
        public bool IsAnimationPaused => IsPaused || _pausedForGame;

        /// <summary>
        /// True while wallpaper windows are on the desktop, whether enabled or for a timed preview.
        /// </summary>
        public bool IsPreviewActive => _windows is { Count: > 0 };

        public void Initialize()
        {
            if (IsWallpaperEnabled) ShowWindows(ActiveTheme, reload: false);
        }

        public void ToggleWallpaper(bool? force = null)
        {
            _state.Enabled = force ?? !_state.Enabled;
            _previewTimer?.Stop();
            if (_state.Enabled) ApplyWindowsWallpaper();
            _state.Save();
            if (_state.Enabled) ShowWindows(ActiveTheme, reload: false);
            else CloseWindows();
        }

        public void TogglePreview() => ToggleWallpaper(!IsPreviewActive);

        public void SetWallpaper(bool enabled, string theme, bool isIntelCpu)
        {
            if (!string.IsNullOrEmpty(theme)) _state.ActiveTheme = theme;
            ToggleWallpaper(enabled);
        }

        public void Stop() => ToggleWallpaper(false);

        /// <summary>
        /// Takes the windows off the desktop and keeps the enabled flag, so the next start shows
        /// the wallpaper again.
        /// </summary>
        public void HideWallpaper()
        {
            _previewTimer?.Stop();
            CloseWindows();
        }

        public void SetTheme(string theme)
        {
            _state.ActiveTheme = theme;
            Apply(windowsWallpaper: true);
        }

        public void SetResolution(string resolution)
        {
            _state.Resolution = resolution;
            Apply();
        }

        public void SetMultiMonitorMode(string mode)
        {
            _state.MultiMonitorMode = mode;
            Apply(windowsWallpaper: true);
        }

        public void SetWallpaperSensorConfig(string targetMonitor, string sensorScale, string sensorPosition)
        {
            bool moved = _state.TargetMonitor != targetMonitor;
            _state.TargetMonitor = targetMonitor;
            _state.SensorScale = sensorScale;
            _state.SensorPosition = sensorPosition;
            Apply(windowsWallpaper: moved);
        }

        public void SetCustomWallpaperConfig(string overlayStyle, string overlayPosition, string color, string bgStyle, bool? showFps, double? x, double? y, string shadowStyle, string metricsJson)
        {
            _state.CustomOverlayStyle = overlayStyle;
            _state.CustomOverlayPosition = overlayPosition;
            _state.CustomColor = color;
            _state.CustomBgStyle = bgStyle;
            _state.CustomShowFps = showFps ?? _state.CustomShowFps;
            _state.CustomX = x ?? _state.CustomX;
            _state.CustomY = y ?? _state.CustomY;
            _state.CustomShadowStyle = shadowStyle;
            _state.CustomMetricsJson = metricsJson;
            Apply();
        }

        public void SetCustomCoordinates(double x, double y, string anchor)
        {
            _state.CustomX = x;
            _state.CustomY = y;
            _state.CustomOverlayPosition = anchor;
            Apply();
        }

        public void UpdateCustomOverlayAndApply(string[] metrics, string sensorScale, string position, string theme, string resolution)
        {
            _state.CustomMetricsJson = JsonSerializer.Serialize(metrics);
            _state.SensorScale = sensorScale;
            _state.SensorPosition = position;
            _state.ActiveTheme = theme;
            _state.Resolution = resolution;
            Apply(windowsWallpaper: true);
        }

        public void UpdateCustomOverlayAndApply(bool showFps, bool isLeft, string[] metrics, bool isTop, string glow, string bg)
        {
            _state.CustomShowFps = showFps;
            _state.CustomOverlayPosition = (isTop ? "top" : "bottom") + (isLeft ? "-left" : "-right");
            _state.CustomMetricsJson = JsonSerializer.Serialize(metrics);
            _state.CustomColor = glow;
            _state.CustomBgStyle = bg;
            Apply();
        }

        /// <summary>
        /// Shows the theme on the desktop for the given time, reloading the pages so its animation
        /// plays from the start, then returns to the saved state.
        /// </summary>
        public void StartPreview(string theme, int seconds)
        {
            _previewTimer?.Stop();
            ShowWindows(theme, reload: true);
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _previewTimer.Tick += (_, _) =>
            {
                _previewTimer?.Stop();
                if (IsWallpaperEnabled) ShowWindows(ActiveTheme, reload: false);
                else CloseWindows();
            };
            _previewTimer.Start();
        }

        public void PreviewAnimation() => StartPreview(ActiveTheme, PreviewSeconds);

        /// <summary>
        /// Brings the desktop in line with the saved settings, putting back windows that are
        /// missing while the wallpaper is enabled.
        /// </summary>
        public void RefreshPreview(bool isIntelCpu)
        {
            if (IsWallpaperEnabled || IsPreviewActive) ShowWindows(ActiveTheme, reload: false);
        }

        public void PreviewPause()
        {
            IsPaused = true;
            ApplyPause();
        }

        public void PreviewResume()
        {
            IsPaused = false;
            ApplyPause();
        }

        /// <summary>
        /// Called by the telemetry loop on every pass with whether a game is running; only a
        /// change reaches the windows.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (_pausedForGame == paused) return;
            _pausedForGame = paused;
            Application.Current?.Dispatcher.BeginInvoke(new Action(ApplyPause));
        }

        /// <summary>
        /// The JSON only reaches the windows while the wallpaper shows the custom user theme.
        /// </summary>
        public void ApplyCustomTheme(string themeJson)
        {
            if (ActiveTheme != CustomUserTheme || _windows == null) return;
            foreach (var (window, _) in _windows) window.ApplyCustomTheme(themeJson);
        }

        /// <summary>
        /// After a display change the windows are rebuilt if the target screens moved.
        /// </summary>
        public void UpdateScreens()
        {
            if (IsPreviewActive) ShowWindows(ActiveTheme, reload: false);
        }

        /// <summary>
        /// Puts every window back under the desktop icons and over its screen.
        /// </summary>
        public void ReassertWallpaperBounds()
        {
            if (_windows == null) return;
            IntPtr workerW = FindDesktopWorkerW();
            foreach (var (window, bounds) in _windows)
            {
                IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
                SetParent(hwnd, workerW);
                RECT local = bounds;
                MapWindowPoints(IntPtr.Zero, workerW, ref local, 2);
                SetWindowPos(hwnd, IntPtr.Zero, local.Left, local.Top, local.Right - local.Left, local.Bottom - local.Top, SWP_NOZORDER | SWP_NOACTIVATE);
            }
        }

        /// <summary>
        /// Puts the Windows wallpaper back as it was before this program first changed it. Backups
        /// that fail to restore are kept for another try.
        /// </summary>
        public void RestoreOriginalWallpaper()
        {
            var service = DesktopWallpaperService.Instance;
            _state.MonitorBackups.RemoveAll(b => service.SetWallpaperForMonitor(b.MonitorDeviceId, File.Exists(b.BackupPath) ? b.BackupPath : b.OriginalPath));
            _state.OriginalWallpaperPath = _state.MonitorBackups.FirstOrDefault()?.OriginalPath;
            if (_state.MonitorBackups.Count == 0) _state.LastAppliedDraneDexSha256 = null;
            _state.Save();
        }

        /// <summary>
        /// The monitors in enumeration order; id is the index as text, which is what TargetMonitor
        /// holds.
        /// </summary>
        public static List<ScreenItemInfo> GetScreensList()
        {
            var screens = new List<ScreenItemInfo>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data) =>
            {
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (!GetMonitorInfo(monitor, ref info)) return true;
                RECT r = info.rcMonitor;
                int index = screens.Count, width = r.Right - r.Left, height = r.Bottom - r.Top;
                screens.Add(new ScreenItemInfo
                {
                    id = index.ToString(CultureInfo.InvariantCulture),
                    name = info.szDevice,
                    label = $"Monitor {index + 1} ({width}x{height})",
                    x = r.Left,
                    y = r.Top,
                    w = width,
                    width = width,
                    h = height,
                    height = height,
                    isPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                    index = index
                });
                return true;
            }, IntPtr.Zero);

            foreach (var screen in CoveredScreens(Instance.MultiMonitorMode, screens)) screen.IsSensorSupported = true;
            return screens;
        }

        /// <summary>
        /// The area the mode covers: one screen, or the union of all of them for "span", "all"
        /// and "same".
        /// </summary>
        public static void GetTargetScreenBounds(string mode, out int left, out int top, out int width, out int height)
        {
            RECT union = Union(CoveredScreens(mode, GetScreensList()));
            left = union.Left;
            top = union.Top;
            width = union.Right - union.Left;
            height = union.Bottom - union.Top;
        }

        /// <summary>
        /// Decodes an uploaded image and returns it as PNG: scaled down so its longest side is at
        /// most 3840 pixels, then each side brought to the nearest multiple of 16 by cropping or
        /// padding (black) evenly on both edges.
        /// </summary>
        public static byte[] CropPadAndResizeToMultiple(byte[] imageBytes)
        {
            BitmapFrame source;
            using (var input = new MemoryStream(imageBytes))
            {
                source = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }

            double scale = Math.Min(1.0, (double)MaxImageSide / Math.Max(source.PixelWidth, source.PixelHeight));
            double scaledWidth = source.PixelWidth * scale, scaledHeight = source.PixelHeight * scale;
            int width = Math.Max(ImageSideMultiple, (int)Math.Round(scaledWidth / ImageSideMultiple) * ImageSideMultiple);
            int height = Math.Max(ImageSideMultiple, (int)Math.Round(scaledHeight / ImageSideMultiple) * ImageSideMultiple);

            // Drawn centred on the target: a negative offset crops, a positive one pads.
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                dc.DrawImage(source, new Rect((width - scaledWidth) / 2, (height - scaledHeight) / 2, scaledWidth, scaledHeight));
            }
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }

        /// <summary>
        /// "span", "all" and "same" cover every screen, a number covers that screen, and any other
        /// mode ("primary") covers the TargetMonitor screen, or the primary one when TargetMonitor
        /// is not a valid index.
        /// </summary>
        private static List<ScreenItemInfo> CoveredScreens(string mode, List<ScreenItemInfo> screens)
        {
            if (mode is "span" or "all" or "same") return screens;
            int index = int.TryParse(mode, out int m) ? m : int.TryParse(Instance.TargetMonitor, out int t) ? t : -1;
            bool valid = index >= 0 && index < screens.Count;
            return screens.Where(s => valid ? s.index == index : s.isPrimary).ToList();
        }

        private static RECT Union(List<ScreenItemInfo> screens)
        {
            if (screens.Count == 0) return new RECT();
            return new RECT
            {
                Left = screens.Min(s => s.x),
                Top = screens.Min(s => s.y),
                Right = screens.Max(s => s.x + s.width),
                Bottom = screens.Max(s => s.y + s.height)
            };
        }

        /// <summary>
        /// One rectangle per window: a single one over every screen for "span", else one per
        /// covered screen.
        /// </summary>
        private List<RECT> TargetBounds()
        {
            var covered = CoveredScreens(MultiMonitorMode, GetScreensList());
            if (MultiMonitorMode == "span") return new List<RECT> { Union(covered) };
            return covered.Select(s => Union(new List<ScreenItemInfo> { s })).ToList();
        }

        /// <summary>
        /// Saves the state and brings any windows on the desktop up to date. The Windows wallpaper
        /// is set again only for the settings that choose it (theme and monitors).
        /// </summary>
        private void Apply(bool windowsWallpaper = false)
        {
            if (windowsWallpaper && IsWallpaperEnabled) ApplyWindowsWallpaper();
            _state.Save();
            if (IsPreviewActive) ShowWindows(ActiveTheme, reload: false);
        }

        /// <summary>
        /// Windows already over the target screens get the theme and settings (reload: navigate
        /// again); otherwise the windows are rebuilt for the current screens.
        /// </summary>
        private void ShowWindows(string theme, bool reload)
        {
            List<RECT> layout = TargetBounds();
            string lang = AppLanguage();
            if (_windows != null && _windows.Select(w => w.Bounds).SequenceEqual(layout))
            {
                foreach (var (window, _) in _windows)
                {
                    if (reload)
                    {
                        window.InitializeOrNavigate(PageUrl(theme), theme, lang);
                    }
                    else
                    {
                        window.ApplyTheme(theme, lang);
                        window.ApplyWallpaperSettings();
                    }
                }
                return;
            }

            CloseWindows();
            var windows = layout.Select(bounds => (Window: new WallpaperWindow(), Bounds: bounds)).ToList();
            _windows = windows;
            ReassertWallpaperBounds();
            foreach (var (window, _) in windows)
            {
                // A window the shell destroys (Explorer restart) drops out of the list.
                window.Closed += (_, _) => _windows?.RemoveAll(w => w.Window == window);
                window.Show();
                window.InitializeOrNavigate(PageUrl(theme), theme, lang);
            }
            if (_state.TranslucentTaskbar) TaskbarService.Instance.SetTranslucent(true);
        }

        private void CloseWindows()
        {
            var windows = _windows;
            _windows = null;
            if (windows == null) return;
            foreach (var (window, _) in windows) window.Close();
            if (TaskbarService.Instance.IsTranslucent) TaskbarService.Instance.RestoreDefault();
        }

        private void ApplyPause()
        {
            if (_windows == null) return;
            foreach (var (window, _) in _windows) window.SetPaused(IsAnimationPaused);
        }

        /// <summary>
        /// Sets the theme's image, when it has one, as the Windows wallpaper of the covered
        /// monitors. Before that each monitor's current wallpaper is backed up, unless it is an
        /// image this program set.
        /// </summary>
        private void ApplyWindowsWallpaper()
        {
            var service = DesktopWallpaperService.Instance;
            string? image = service.GetThemeWallpaperPath(ActiveTheme);
            if (image == null) return;

            string backupDir = Path.Combine(AppDataDir, "wallpapers", "backup");
            Directory.CreateDirectory(backupDir);
            foreach (var (monitorId, path) in service.GetAllMonitorsWallpapers())
            {
                string sha = DesktopWallpaperService.ComputeFileSha256(path);
                if (sha.Length == 0 || sha == _state.LastAppliedDraneDexSha256 || _state.MonitorBackups.Any(b => b.AppliedDraneDexSha256 == sha)) continue;

                // The shell's TranscodedWallpaper copy has no extension; it is a JPEG.
                string extension = Path.GetExtension(path);
                string backupPath = Path.Combine(backupDir, "original_" + sha[..16] + (extension.Length > 0 ? extension : ".jpg"));
                try { File.Copy(path, backupPath, true); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WallpaperManager] Erro ao copiar papel de parede original: {ex.Message}");
                    backupPath = "";
                }
                _state.MonitorBackups.RemoveAll(b => b.MonitorDeviceId == monitorId);
                _state.MonitorBackups.Add(new MonitorWallpaperBackup { MonitorDeviceId = monitorId, OriginalPath = path, OriginalSha256 = sha, BackupPath = backupPath });
            }
            _state.OriginalWallpaperPath = _state.MonitorBackups.FirstOrDefault()?.OriginalPath;

            // DesktopWallpaperService knows "all" for the same image on every monitor.
            if (!service.ApplyThemeWallpaper(ActiveTheme, MultiMonitorMode == "same" ? "all" : MultiMonitorMode)) return;
            string appliedSha = DesktopWallpaperService.ComputeFileSha256(image);
            _state.LastAppliedDraneDexSha256 = appliedSha;
            foreach (var backup in _state.MonitorBackups) backup.AppliedDraneDexSha256 = appliedSha;
        }

        private static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");

        private static string PageUrl(string theme) => $"http://127.0.0.1:8000/sensor_panel.html?theme={Uri.EscapeDataString(theme)}";

        /// <summary>
        /// The language chosen in the app, else the system's.
        /// </summary>
        private static string AppLanguage() => MainWindow.Instance?.config?.Language ?? MainWindow.DetectSystemLanguage();

        /// <summary>
        /// The window behind the desktop icons. Message 0x052C makes Progman create the WorkerW
        /// that sits between the icons (SHELLDLL_DefView) and the wallpaper. Newer builds keep
        /// that WorkerW as a child of Progman; older ones make it the top-level window right after
        /// the one that holds SHELLDLL_DefView. Progman itself is the last resort.
        /// </summary>
        private static IntPtr FindDesktopWorkerW()
        {
            IntPtr progman = FindWindow("Progman", null);
            SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, SMTO_NORMAL, 1000, out _);

            IntPtr workerW = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            if (workerW == IntPtr.Zero)
            {
                EnumWindows((top, _) =>
                {
                    if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                        workerW = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                    return true;
                }, IntPtr.Zero);
            }
            return workerW != IntPtr.Zero ? workerW : progman;
        }

        private const uint SMTO_NORMAL = 0x0000;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint MONITORINFOF_PRIMARY = 0x00000001;

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string? windowTitle);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern int MapWindowPoints(IntPtr hWndFrom, IntPtr hWndTo, ref RECT lpPoints, uint cPoints);

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);
    }
}
