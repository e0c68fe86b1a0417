/*
 * Reads and sets the Windows desktop wallpaper, either per monitor or for all monitors, and
 * resolves which bundled or user image a theme id maps to. Setting goes through the COM desktop
 * wallpaper interface first, falling back to or followed by the registry and SystemParametersInfo,
 * and ends with a shell change notification. Before an image is applied, it is copied into a
 * folder under local app data, so the wallpaper points at a copy the app keeps.
 * ApplyThemeWallpaper ties the steps together: path lookup, copy, monitor resolution, then the
 * per-monitor or all-monitor setter. Diagnostics are appended to a log file and echoed to the
 * console, and most failures return false, null or an empty string instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

namespace BrinoRio.Services
{
    public class DesktopWallpaperService
    {
        /// <summary>
        /// Win32 values: SPI_SETDESKWALLPAPER sets the wallpaper path, SPIF_UPDATEINIFILE saves it
        /// to the user profile and SPIF_SENDCHANGE broadcasts the settings change.
        /// </summary>
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDCHANGE = 0x02;
        /// <summary>
        /// SHCNE_ASSOCCHANGED with SHCNF_FLUSH asks the shell to refresh and does not return until
        /// the notification has been processed.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_FLUSH = 0x1000;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int UpdatePerUserSystemParameters(int canCheckThresholds);

        /// <summary>
        /// Lazy builds the shared instance on the first use of Instance. Its default mode is
        /// thread-safe, so concurrent first calls still get one object.
        /// </summary>
        private static readonly Lazy<DesktopWallpaperService> _instance = new Lazy<DesktopWallpaperService>(() => new DesktopWallpaperService());
        public static DesktopWallpaperService Instance => _instance.Value;

        /// <summary>
        /// Appends a timestamped line to wallpaper.log under local app data, creating the folder if
        /// needed. File errors are ignored, and the message is always written to the console as
        /// well.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                string logDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "logs");
                System.IO.Directory.CreateDirectory(logDir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(logDir, "wallpaper.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [DesktopWallpaperService] {msg}{Environment.NewLine}");
            }
            catch { }
            System.Console.WriteLine("[DesktopWallpaperService] " + msg);
        }

        /// <summary>
        /// Tries three sources in order and returns the first one that names an existing file: the
        /// COM wallpaper for all monitors, the registry Wallpaper value, then the transcoded copy
        /// under the user's Themes folder. Returns an empty string when none of them exists.
        /// </summary>
        public string GetCurrentWindowsWallpaper()
        {
            try
            {
                var desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
                string path = desktopWallpaper.GetWallpaper(null);
                Marshal.ReleaseComObject(desktopWallpaper);
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return path;
                }
            }
            catch { }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
                var path = key?.GetValue("Wallpaper")?.ToString();
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return path;
                }
            }
            catch { }

            try
            {
                var transcoded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Themes\TranscodedWallpaper");
                if (File.Exists(transcoded))
                {
                    return transcoded;
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Hashes the file as a stream, so a large image is never loaded whole. The digest is 64
        /// lowercase hex characters, and a missing file or any error yields an empty string.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return string.Empty;
                }

                using var sha = System.Security.Cryptography.SHA256.Create();
                using var stream = File.OpenRead(filePath);
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Log($"Erro ao computar SHA-256 para '{filePath}': {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists each monitor's device path with its wallpaper path. A monitor whose lookup throws
        /// is left out, and a null wallpaper becomes an empty string.
        /// </summary>
        public System.Collections.Generic.List<(string MonitorId, string WallpaperPath)> GetAllMonitorsWallpapers()
        {
            var result = new System.Collections.Generic.List<(string MonitorId, string WallpaperPath)>();
            try
            {
                var desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
                uint count = 0;
                // A failed count leaves zero, so the loop is skipped and the primary-wallpaper
                // fallback below applies.
                try { count = desktopWallpaper.GetMonitorDevicePathCount(); } catch { }

                for (uint i = 0; i < count; i++)
                {
                    try
                    {
                        string monitorId = desktopWallpaper.GetMonitorDevicePathAt(i);
                        if (!string.IsNullOrWhiteSpace(monitorId))
                        {
                            string path = desktopWallpaper.GetWallpaper(monitorId);
                            result.Add((monitorId, path ?? string.Empty));
                        }
                    }
                    catch { }
                }

                Marshal.ReleaseComObject(desktopWallpaper);
            }
            catch (Exception ex) { Log($"Aviso ao obter papéis de parede por monitor via COM: {ex.Message}"); }

            // Fallback to primary wallpaper if no monitor paths were enumerated
            if (result.Count == 0)
            {
                // The fallback entry has an empty monitor id, which SetWallpaperForMonitor treats
                // as all monitors, so the returned list is never empty.
                string primary = GetCurrentWindowsWallpaper();
                result.Add((string.Empty, primary));
            }

            return result;
        }

        /// <summary>
        /// Applies an image to one monitor through COM; an empty id targets all monitors. Any COM
        /// failure falls back to SetWindowsWallpaper, which applies the image to every monitor, so
        /// a failed single-monitor call can change all screens.
        /// </summary>
        public bool SetWallpaperForMonitor(string monitorId, string imagePath, DesktopWallpaperPosition position = DesktopWallpaperPosition.Fill)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                Log($"Falha: Imagem inexistente ou caminho vazio: '{imagePath}'");
                return false;
            }

            try
            {
                var desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
                try
                {
                    // The position is a desktop-wide fit mode shared by every monitor, and it is
                    // set before the image.
                    desktopWallpaper.SetPosition(position);
                    desktopWallpaper.SetWallpaper(string.IsNullOrWhiteSpace(monitorId) ? null : monitorId, imagePath);
                }
                finally
                {
                    // Releases the COM object even when a setter throws; the exception still
                    // reaches the outer catch.
                    Marshal.ReleaseComObject(desktopWallpaper);
                }

                // The shell refresh runs only after both COM calls have succeeded.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
                UpdatePerUserSystemParameters(1);

                Log($"SetWallpaperForMonitor COM aplicado com sucesso (MonitorId='{monitorId}', Path='{imagePath}')");
                return true;
            }
            catch (Exception ex)
            {
                Log($"Falha em SetWallpaperForMonitor: {ex.Message}. Utilizando fallback geral SetWindowsWallpaper.");
                return SetWindowsWallpaper(imagePath, position);
            }
        }

        /// <summary>
        /// Applies one image to all monitors. The image is first copied to a stable folder, then
        /// set through both COM and SystemParametersInfo, with the registry style written in
        /// between. Returns true if either setter succeeded.
        /// </summary>
        public bool SetWindowsWallpaper(string imagePath, DesktopWallpaperPosition position = DesktopWallpaperPosition.Fill, string themeKey = null)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                Log($"Falha: Imagem inexistente ou caminho vazio: '{imagePath}'");
                return false;
            }

            string finalPath = imagePath;
            try
            {
                string wallpaperDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "wallpapers");
                Directory.CreateDirectory(wallpaperDir);

                // With a theme key, the copy is named after the key; for example, " Nordic " gives
                // "wallpaper_nordic.png" whatever the source format. Without a key, the source
                // file name is kept. An existing file with the same name is overwritten.
                string fileName = !string.IsNullOrWhiteSpace(themeKey) 
                    ? "wallpaper_" + themeKey.Trim().ToLowerInvariant() + ".png"
                    : Path.GetFileName(imagePath);

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "wallpaper_active.png";
                }

                string nonVolatilePath = Path.Combine(wallpaperDir, fileName);
                File.Copy(imagePath, nonVolatilePath, true);
                // If copying fails, finalPath stays the source path and the wallpaper points at
                // the source directly.
                finalPath = nonVolatilePath;
            }
            catch (Exception ex)
            {
                Log($"Aviso ao copiar para pasta estável: {ex.Message}");
            }

            // Primary application via COM IDesktopWallpaper API (all monitors)
            bool comSuccess = false;
            try
            {
                var desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
                desktopWallpaper.SetPosition(position);
                // A null monitor id applies the image to every monitor.
                desktopWallpaper.SetWallpaper(null, finalPath);
                comSuccess = true;
                Marshal.ReleaseComObject(desktopWallpaper);
                Log($"IDesktopWallpaper COM SetWallpaper executado com sucesso em todos os monitores: {finalPath} (Position={position})");
            }
            catch (Exception ex)
            {
                Log($"IDesktopWallpaper COM falhou: {ex.Message}. Utilizando fallback SystemParametersInfo.");
            }

            try
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                {
                    if (regKey != null)
                    {
                        // WallpaperStyle "22" is span and "10" is fill, with TileWallpaper set to
                        // "0". Any position other than Span is written as fill here.
                        string styleValue = position == DesktopWallpaperPosition.Span ? "22" : "10";
                        regKey.SetValue("WallpaperStyle", styleValue);
                        regKey.SetValue("TileWallpaper", "0");
                    }
                }
            }
            catch (Exception ex) { Log($"Erro ao gravar Registro: {ex.Message}"); }

            bool apiSuccess = false;
            try
            {
                // Runs even when COM succeeded, so both paths set the same file. A zero return
                // means the call failed.
                int result = SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, finalPath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                Log($"SystemParametersInfo SPI_SETDESKWALLPAPER resultado: {result}");
                apiSuccess = result != 0;
            }
            catch (Exception ex) { Log($"SystemParametersInfo falhou: {ex.Message}"); }

            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
                UpdatePerUserSystemParameters(1);
            }
            catch { }

            return comSuccess || apiSuccess;
        }

        /// <summary>
        /// Maps a theme id to an image path, trying in order: a user custom image, a bundled
        /// wallpaper, a theme gallery image named by the id, a background file in a theme folder,
        /// then the bundled wallpaper name under the working directory. Returns null when none
        /// exists or on error.
        /// </summary>
        public string GetThemeWallpaperPath(string rawThemeId)
        {
            try
            {
                // The id is lowercased and trimmed, so matching below ignores case and spaces; a
                // null id becomes empty.
                string id = (rawThemeId ?? "").ToLowerInvariant().Trim();
                string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
                
                string wallpaperFolder = System.IO.Path.Combine(baseDir, "wwwroot", "assets", "wallpapers");
                
                string fileName;
                // The checks are ordered substring matches, so the first keyword found wins. For
                // example, "nordic-orbit" maps to the nordic image because that branch comes
                // before orbit.
                if (id.Contains("custom"))
                {
                    // Checar se existe imagem local customizada do usuário em AppData
                    string userWallpaperDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "wallpapers");
                    string customPng = System.IO.Path.Combine(userWallpaperDir, "user_custom_wallpaper.png");
                    if (System.IO.File.Exists(customPng))
                        return System.IO.Path.GetFullPath(customPng);

                    string customJpg = System.IO.Path.Combine(userWallpaperDir, "user_custom_wallpaper.jpg");
                    if (System.IO.File.Exists(customJpg))
                        return System.IO.Path.GetFullPath(customJpg);

                    // When no custom file has been saved, a custom theme falls back to the zenith
                    // image.
                    fileName = "win_zenith_horizon_4k.png";
                }
                else if (id.Contains("zenith") || id.Contains("horizon"))
                {
                    fileName = "win_zenith_horizon_4k.png";
                }
                else if (id.Contains("nordic") || id.Contains("monolith"))
                {
                    fileName = "win_nordic_monolith_4k.png";
                }
                else if (id.Contains("orbit"))
                {
                    fileName = "win_dual_orbit_4k.png";
                }
                else if (id.Contains("pulse"))
                {
                    fileName = "win_cyber_pulse_4k.png";
                }
                else
                {
                    // Unknown ids map to "<id>_4k.png"; for example, "aurora" looks for
                    // "aurora_4k.png".
                    fileName = id + "_4k.png";
                }

                string fullPath = System.IO.Path.Combine(wallpaperFolder, fileName);
                if (System.IO.File.Exists(fullPath))
                {
                    return System.IO.Path.GetFullPath(fullPath);
                }

                // Fallback to themed background gallery for game themes
                string themesDir = System.IO.Path.Combine(baseDir, "wwwroot", "assets", "themes");
                string directPath = System.IO.Path.Combine(themesDir, id + ".png");
                if (System.IO.File.Exists(directPath)) return System.IO.Path.GetFullPath(directPath);
                
                string strippedId = id;
                // Strips one known prefix to find the theme folder. For example, "game_space"
                // looks in themes/space for background.png, then .jpg, then .webp.
                if (strippedId.StartsWith("game_")) strippedId = strippedId.Substring(5);
                else if (strippedId.StartsWith("theme_")) strippedId = strippedId.Substring(6);
                
                foreach (string backgroundFile in new[] { "background.png", "background.jpg", "background.webp" })
                {
                    string backgroundPath = System.IO.Path.Combine(themesDir, strippedId, backgroundFile);
                    if (System.IO.File.Exists(backgroundPath)) return System.IO.Path.GetFullPath(backgroundPath);
                }

                // Finally tries the same file name under the current working directory, which can
                // differ from the base directory.
                string cwd = System.IO.Directory.GetCurrentDirectory();
                string cwdPath = System.IO.Path.Combine(System.IO.Path.Combine(cwd, "wwwroot", "assets", "wallpapers"), fileName);
                if (System.IO.File.Exists(cwdPath))
                {
                    return System.IO.Path.GetFullPath(cwdPath);
                }
            }
            catch (Exception ex)
            {
                Log($"Erro ao resolver caminho da imagem: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Turns a monitor mode into a COM device path. Empty, "all" or "span" return null, meaning
        /// every monitor. Otherwise it picks the monitor whose top-left corner matches the target
        /// bounds, or uses a numeric mode as an index; null means no match or an error.
        /// </summary>
        public string ResolveMonitorDeviceId(string targetMonitorMode)
        {
            if (string.IsNullOrWhiteSpace(targetMonitorMode) || string.Equals(targetMonitorMode, "all", StringComparison.OrdinalIgnoreCase) || string.Equals(targetMonitorMode, "span", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Only the left and top values obtained here are compared below.
                WallpaperManager.GetTargetScreenBounds(targetMonitorMode, out int targetLeft, out int targetTop, out int targetWidth, out int targetHeight);

                var desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaperClass();
                uint count = desktopWallpaper.GetMonitorDevicePathCount();
                string resolvedId = null;

                for (uint i = 0; i < count; i++)
                {
                    try
                    {
                        string id = desktopWallpaper.GetMonitorDevicePathAt(i);
                        if (string.IsNullOrWhiteSpace(id)) continue;

                        var rect = desktopWallpaper.GetMonitorRECT(id);
                        int width = rect.Right - rect.Left;
                        int height = rect.Bottom - rect.Top;
                        // Monitors with a zero or negative width or height are skipped before
                        // matching.
                        if (width <= 0 || height <= 0) continue;

                        // Match by the monitor's top-left origin
                        if (rect.Left == targetLeft && rect.Top == targetTop)
                        {
                            resolvedId = id;
                            break;
                        }
                    }
                    catch { }
                }

                // Fallback if no exact match: treat "0"/"1" as direct index if valid
                if (resolvedId == null && int.TryParse(targetMonitorMode, out int parsedIdx))
                {
                    // For example, mode "1" with two monitors and no origin match returns the
                    // second enumerated device path, while "2" or "-1" leaves null.
                    if (parsedIdx >= 0 && parsedIdx < count)
                    {
                        try { resolvedId = desktopWallpaper.GetMonitorDevicePathAt((uint)parsedIdx); } catch { }
                    }
                }

                Marshal.ReleaseComObject(desktopWallpaper);
                return resolvedId;
            }
            catch (Exception ex)
            {
                Log($"Aviso ao resolver MonitorDeviceId para '{targetMonitorMode}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Applies a theme's image: resolves its path, copies it under a theme-named file that
        /// keeps the source extension, then sets it on one monitor or on all. Mode "span" uses span
        /// positioning; any other mode uses fill.
        /// </summary>
        public bool ApplyThemeWallpaper(string themeId, string multiMonitorMode = "all")
        {
            string path = GetThemeWallpaperPath(themeId);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Log($"Imagem do tema '{themeId}' não encontrada no pacote.");
                return false;
            }

            string finalPath = path;
            try
            {
                string wallpaperDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "wallpapers");
                System.IO.Directory.CreateDirectory(wallpaperDir);
                string ext = Path.GetExtension(path);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                
                string fileName = !string.IsNullOrWhiteSpace(themeId) 
                    ? "wallpaper_" + themeId.Trim().ToLowerInvariant() + ext 
                    : Path.GetFileName(path);
                    
                string nonVolatilePath = System.IO.Path.Combine(wallpaperDir, fileName);
                // When the copy fails, the bundled file itself is applied.
                File.Copy(path, nonVolatilePath, true);
                finalPath = nonVolatilePath;
            }
            catch { }

            DesktopWallpaperPosition pos = multiMonitorMode == "span" ? DesktopWallpaperPosition.Span : DesktopWallpaperPosition.Fill;
            string monitorId = ResolveMonitorDeviceId(multiMonitorMode);

            // A resolved device path goes to the single-monitor setter. Otherwise the all-monitor
            // setter is used, and themeId is passed so its stable copy is named after the theme.
            if (!string.IsNullOrWhiteSpace(monitorId))
            {
                bool success = SetWallpaperForMonitor(monitorId, finalPath, pos);
                Log($"ApplyThemeWallpaper '{themeId}' (Monitor='{monitorId}', Mode='{multiMonitorMode}') -> {finalPath} (Sucesso={success})");
                return success;
            }

            bool successAll = SetWindowsWallpaper(finalPath, pos, themeId);
            Log($"ApplyThemeWallpaper '{themeId}' (Mode='{multiMonitorMode}') -> {finalPath} (Sucesso={successAll})");
            return successAll;
        }
    }
}
