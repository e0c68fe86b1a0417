/*
 * Keeps one process-wide overlay state: whether the overlay is on, the edit and preview modes, the
 * language and the sensor layout, with the on flag and the layout stored as two JSON files under
 * the local app data folder. The constructor reads both files before any window exists, and
 * Initialize then shows the window if the overlay was left on. Every change to the window runs
 * through the WPF Dispatcher, and the window reference is cleared whenever that window closes.
 * Settings, previews and telemetry all reach the same single OverlayWindow, and the percent-based
 * place is cached between windows. Each show also starts a background pass that writes per-user
 * DirectX and GameConfigStore registry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BrinoRio.Core.Models;

namespace BrinoRio.Services
{
    public class OverlayManager
    {
        /// <summary>
        /// Created eagerly when the type is first used, so the constructor's file reads run on
        /// whichever thread first touches Instance.
        /// </summary>
        private static readonly OverlayManager _instance = new OverlayManager();
        public static OverlayManager Instance => _instance;

        /// <summary>
        /// Null whenever no window is open; it is set and cleared inside Dispatcher.Invoke calls
        /// and also by the window's Closed handler.
        /// </summary>
        private OverlayWindow? _overlayWindow;
        
        /// <summary>
        /// Starts true, so a missing or unreadable state file leaves the overlay on; only this flag
        /// is written by SaveState.
        /// </summary>
        public bool IsOverlayEnabled { get; private set; } = true;
        public bool IsEditMode { get; private set; } = false;
        /// <summary>
        /// While true, the window is shown with sample telemetry even if IsOverlayEnabled is false,
        /// and UpdateTelemetry lets data through.
        /// </summary>
        public bool IsPreviewMode { get; private set; } = false;
        /// <summary>
        /// Set by Reload during construction, so it is assigned before any public call; Reset and
        /// SaveConfig replace it whole, while UpdateSettings replaces entries in its Sensors.
        /// </summary>
        public OverlayConfig Config { get; private set; }
        private string _settingsPath;
        private string _sensorConfigPath;
        /// <summary>
        /// Stored trimmed and lower-cased, so " PT " becomes "pt"; it is not persisted and returns
        /// to "pt" on the next start.
        /// </summary>
        public string CurrentLanguage { get; private set; } = "pt";

        public void SetLanguage(string lang)
        {
            // Null or blank input keeps the current language and skips the window refresh.
            if (string.IsNullOrWhiteSpace(lang)) return;
            CurrentLanguage = lang.Trim().ToLower();
            
            // Re-sincronização dinâmica no Dispatcher da UI WPF
            if (_overlayWindow != null && Application.Current != null)
            {
                // Re-applies the unchanged Config after CurrentLanguage is updated; Invoke blocks
                // the caller until the UI thread has done it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _overlayWindow?.ApplySensorConfig(Config);
                });
            }
        }

        private OverlayManager()
        {
            // Both files share the LocalApplicationData\BrinoRio folder, which is only created
            // when a save runs.
            _settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrinoRio", "overlay_state.json");

            _sensorConfigPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrinoRio", "overlay_sensors_config.json");

            // LoadState runs first so the on flag is known; Reload then reads the layout and, if
            // the file is missing, writes the default. With no window yet, Reload skips its window
            // refresh.
            LoadState();
            Reload();
        }

        // Inicializar lendo as definições guardadas
        public void Initialize()
        {
            // The registry pass is not awaited, so the overlay can appear before it ends;
            // ShowOverlay starts the pass again, so an enabled overlay runs it twice.
            EnsureWindowsFullscreenOverlayOptimizations();
            if (IsOverlayEnabled)
            {
                ShowOverlay();
            }
        }

        public void EnsureWindowsFullscreenOverlayOptimizations()
        {
            // Runs on a pool thread; the WMI route and the Registry API route below write the same
            // values, and whichever works leaves them set.
            Task.Run(() =>
            {
                try
                {
                    // Attempt to use WMI StdRegProv for SYSTEM user
                    try
                    {
                        // Failures anywhere in this WMI block are swallowed, so the direct
                        // registry writes after it still run.
                        using (var reg = new System.Management.ManagementClass("\\\\.\\root\\default:StdRegProv"))
                        {
                            var inParams = reg.GetMethodParameters("CreateKey");
                            inParams["hDefKey"] = (uint)0x80000001; // HKEY_CURRENT_USER
                            inParams["sSubKeyName"] = @"Software\Microsoft\DirectX\UserGpuPreferences";
                            reg.InvokeMethod("CreateKey", inParams, null);

                            var getInParams = reg.GetMethodParameters("GetStringValue");
                            getInParams["hDefKey"] = (uint)0x80000001;
                            getInParams["sSubKeyName"] = @"Software\Microsoft\DirectX\UserGpuPreferences";
                            getInParams["sValueName"] = "DirectXUserGlobalSettings";
                            var getResult = reg.InvokeMethod("GetStringValue", getInParams, null);
                            // A missing value or failed call reads as an empty string, which then
                            // receives only the new entry.
                            string currentVal = getResult?["sValue"] as string ?? string.Empty;

                            // The value is a semicolon-separated list and is rewritten only when
                            // it lacks the =1 entry; for example "A=1;SwapEffectUpgradeEnable=0;"
                            // loses its =0 entry, keeps "A=1;" and becomes
                            // "A=1;SwapEffectUpgradeEnable=1;".
                            if (!currentVal.Contains("SwapEffectUpgradeEnable=1", StringComparison.OrdinalIgnoreCase))
                            {
                                // Removing the form with a semicolon first and then the bare form
                                // also strips a last entry with no semicolon, so
                                // "A=1;SwapEffectUpgradeEnable=0" becomes "A=1;".
                                string cleanVal = currentVal.Replace("SwapEffectUpgradeEnable=0;", "", StringComparison.OrdinalIgnoreCase).Replace("SwapEffectUpgradeEnable=0", "", StringComparison.OrdinalIgnoreCase).Trim();
                                // An empty list gets no leading separator, so the result is just
                                // "SwapEffectUpgradeEnable=1;".
                                if (!string.IsNullOrEmpty(cleanVal) && !cleanVal.EndsWith(";")) cleanVal += ";";
                                string newVal = cleanVal + "SwapEffectUpgradeEnable=1;";

                                var setInParams = reg.GetMethodParameters("SetStringValue");
                                setInParams["hDefKey"] = (uint)0x80000001;
                                setInParams["sSubKeyName"] = @"Software\Microsoft\DirectX\UserGpuPreferences";
                                setInParams["sValueName"] = "DirectXUserGlobalSettings";
                                setInParams["sValue"] = newVal;
                                reg.InvokeMethod("SetStringValue", setInParams, null);
                            }

                            // Unlike the string value, these two DWORDs are written on every run,
                            // whatever they held before.
                            var gameConfigKeyParams = reg.GetMethodParameters("CreateKey");
                            gameConfigKeyParams["hDefKey"] = (uint)0x80000001;
                            gameConfigKeyParams["sSubKeyName"] = @"System\GameConfigStore";
                            reg.InvokeMethod("CreateKey", gameConfigKeyParams, null);

                            var fseBehaviorModeParams = reg.GetMethodParameters("SetDWORDValue");
                            fseBehaviorModeParams["hDefKey"] = (uint)0x80000001;
                            fseBehaviorModeParams["sSubKeyName"] = @"System\GameConfigStore";
                            fseBehaviorModeParams["sValueName"] = "GameDVR_FSEBehaviorMode";
                            fseBehaviorModeParams["uValue"] = (uint)0;
                            reg.InvokeMethod("SetDWORDValue", fseBehaviorModeParams, null);

                            var honorFseWindowsCompatibleParams = reg.GetMethodParameters("SetDWORDValue");
                            honorFseWindowsCompatibleParams["hDefKey"] = (uint)0x80000001;
                            honorFseWindowsCompatibleParams["sSubKeyName"] = @"System\GameConfigStore";
                            honorFseWindowsCompatibleParams["sValueName"] = "GameDVR_DXGIHonorFSEWindowsCompatible";
                            honorFseWindowsCompatibleParams["uValue"] = (uint)1;
                            reg.InvokeMethod("SetDWORDValue", honorFseWindowsCompatibleParams, null);
                        }
                    }
                    catch { }

                    // CreateSubKey opens the key or creates it, so the merge below also works on a
                    // first run.
                    using var rootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");
                    if (rootKey != null)
                    {
                        string currentVal = rootKey.GetValue("DirectXUserGlobalSettings") as string ?? string.Empty;
                        // Same merge rule as the WMI branch, so a value that route already fixed
                        // is left untouched here.
                        if (!currentVal.Contains("SwapEffectUpgradeEnable=1", StringComparison.OrdinalIgnoreCase))
                        {
                            string cleanVal = currentVal.Replace("SwapEffectUpgradeEnable=0;", "", StringComparison.OrdinalIgnoreCase).Replace("SwapEffectUpgradeEnable=0", "", StringComparison.OrdinalIgnoreCase).Trim();
                            if (!string.IsNullOrEmpty(cleanVal) && !cleanVal.EndsWith(";")) cleanVal += ";";
                            rootKey.SetValue("DirectXUserGlobalSettings", cleanVal + "SwapEffectUpgradeEnable=1;", Microsoft.Win32.RegistryValueKind.String);
                        }
                    }

                    using var gameConfigStore = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore");
                    if (gameConfigStore != null)
                    {
                        gameConfigStore.SetValue("GameDVR_FSEBehaviorMode", 0, Microsoft.Win32.RegistryValueKind.DWord);
                        gameConfigStore.SetValue("GameDVR_DXGIHonorFSEWindowsCompatible", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    // Only the direct registry route reaches this handler; since the task is never
                    // awaited, the caller never learns of the failure.
                    Console.WriteLine($"[OverlayManager] Aviso ao aplicar otimização de tela cheia HKCU: {ex.Message}");
                }
            });
        }

        public void ToggleOverlay(bool? forceState = null)
        {
            // A null argument flips the flag and a value sets it; either way preview mode ends.
            IsOverlayEnabled = forceState ?? !IsOverlayEnabled;
            IsPreviewMode = false; // Desliga o preview se toggle o overlay normal
            // Saved before the window changes, so the file keeps the new flag even if showing or
            // hiding then throws.
            SaveState();
            
            if (IsOverlayEnabled)
                ShowOverlay(false);
            else
                HideOverlay();
        }

        public void ToggleEditMode(bool? forceState = null)
        {
            // Edit mode is not persisted. Turning it off never hides the overlay; turning it on
            // with the overlay off also switches the overlay on.
            IsEditMode = forceState ?? !IsEditMode;
            // Se ligar o modo de edição, garantimos que o overlay também está ligado visualmente
            if (IsEditMode && !IsOverlayEnabled)
            {
                IsOverlayEnabled = true;
                SaveState();
                // ShowOverlay passes IsEditMode to the window after Show, so this path needs no
                // separate SetEditMode call.
                ShowOverlay(false);
            }
            else if (_overlayWindow != null && Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() => _overlayWindow?.SetEditMode(IsEditMode));
            }
        }

        public void Reload()
        {
            try
            {
                // A missing file gets the default written to disk, while a malformed file falls to
                // the catch and is left unchanged until the next save.
                if (File.Exists(_sensorConfigPath))
                {
                    var json = File.ReadAllText(_sensorConfigPath);
                    // A file holding the JSON literal null deserializes to null and falls back to
                    // the default without rewriting the file.
                    Config = JsonSerializer.Deserialize<OverlayConfig>(json) ?? OverlayConfig.CreateDefault("Cyberpunk");
                }
                else
                {
                    Config = OverlayConfig.CreateDefault("Cyberpunk");
                    // SaveConfig also refreshes the window and preview, but during construction
                    // there is no window yet.
                    SaveConfig(Config);
                }
            }
            catch
            {
                // The default is used in memory only, so a broken file is not overwritten here.
                Config = OverlayConfig.CreateDefault("Cyberpunk");
            }

            if (_overlayWindow != null && Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() => _overlayWindow?.ApplySensorConfig(Config));
            }
        }

        public void Reset(string profileName = "Cyberpunk")
        {
            // Replaces the whole layout with the named profile's defaults; SaveConfig stores it
            // and pushes it to an open window.
            Config = OverlayConfig.CreateDefault(profileName);
            SaveConfig(Config);
            if (IsPreviewMode)
            {
                SendPreviewTelemetry();
            }
        }

        public void SaveConfig(OverlayConfig newConfig)
        {
            // Null leaves everything as is; a failed write is only logged, and Config and the
            // window still take the new layout, so memory can differ from the file.
            if (newConfig == null) return;
            Config = newConfig;

            try
            {
                var dir = Path.GetDirectoryName(_sensorConfigPath);
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_sensorConfigPath, JsonSerializer.Serialize(Config));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayManager] Erro ao salvar configuração: {ex.Message}");
            }

            if (_overlayWindow != null && Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() => _overlayWindow?.ApplySensorConfig(Config));
            }

            // Re-sends the sample values so the preview shows the new layout filled in.
            if (IsPreviewMode)
            {
                SendPreviewTelemetry();
            }
        }

        public void Preview(bool? forcePreview = null)
        {
            // A null argument flips preview mode. Turning it on shows the window even when the
            // overlay is off; turning it off hides the window only when the overlay is off.
            IsPreviewMode = forcePreview ?? !IsPreviewMode;
            if (IsPreviewMode)
            {
                ShowOverlay(true);
                // ShowOverlay blocks on the UI thread, so the window exists before the sample
                // values are sent.
                SendPreviewTelemetry();
            }
            else
            {
                if (!IsOverlayEnabled)
                {
                    HideOverlay();
                }
            }
        }

        private void SendPreviewTelemetry()
        {
            // Returns when no window exists, such as when ShowOverlay found no
            // Application.Current.
            if (_overlayWindow == null) return;

            // Fixed sample values; no hardware is read here.
            var dummyData = new HardwareData
            {
                Fps = 144,
                Fps1Low = 118.0,
                Fps01Low = 95.0,
                FrameTime = 6.9,
                PresentLatency = 4.2,
                GameName = "Cyberpunk 2077 [LIVE PREVIEW]",
                Cpu = new CpuData
                {
                    Load = 48.0f,
                    Temp = 62.0f,
                    Clock = 4800,
                    Power = 85.0,
                    MaxCoreLoad = 72.0
                },
                Gpus = new List<GpuData>
                {
                    new GpuData
                    {
                        Load = 98.0f,
                        Temperature = 65.0,
                        TemperatureHotspot = 76.0,
                        Clock = 2760,
                        Power = 240.0,
                        VramUsage = 9420.0,
                        VramTotal = 12288.0,
                        Fan = 68.0
                    }
                },
                Ram = new RamData
                {
                    Percent = 55.0f,
                    UsedGb = 17.6,
                    TotalGb = 32.0
                },
                Disk = new DiskData
                {
                    ReadMbps = 142.0,
                    WriteMbps = 45.0
                }
            };

            // Each caller runs this only while IsPreviewMode is true, so the UpdateTelemetry gate
            // lets the sample through.
            UpdateTelemetry(dummyData);
        }

        private void ShowOverlay(bool isPreview = false)
        {
            if (Application.Current == null) return;
            
            EnsureWindowsFullscreenOverlayOptimizations();

            Application.Current.Dispatcher.Invoke(() =>
            {
                // The window is built on the first show and reused while open; it gets the current
                // Config once, on creation.
                if (_overlayWindow == null)
                {
                    _overlayWindow = new OverlayWindow();
                    // Clearing the field on close makes the next show build a new window, since a
                    // closed WPF window cannot be shown again.
                    _overlayWindow.Closed += (s, e) => _overlayWindow = null;
                    _overlayWindow.ApplySensorConfig(Config);
                }
                _overlayWindow.Show();
                // Runs after Show on every call, so a reused window also picks up the current edit
                // mode.
                _overlayWindow.SetEditMode(IsEditMode);
            });
        }

        private void HideOverlay()
        {
            if (Application.Current == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_overlayWindow != null)
                {
                    // Closing rather than hiding means the next show builds a fresh window from
                    // the current Config.
                    _overlayWindow.Close();
                    _overlayWindow = null;
                }
            });
        }

        public void Shutdown()
        {
            HideOverlay();
        }

        public void ResetSize()
        {
            try
            {
                // Deletes a third file that this class writes nowhere else; delete errors are
                // swallowed and the open window's own ResetSize still runs.
                string posPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrinoRio", "overlay_config.json");
                if (File.Exists(posPath)) File.Delete(posPath);
            }
            catch { }

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_overlayWindow != null)
                    {
                        _overlayWindow.ResetSize();
                    }
                });
            }
        }

        public void UpdateTelemetry(HardwareData data)
        {
            // Data is dropped unless the overlay or preview is on; with no window open the call
            // does nothing.
            if (!IsOverlayEnabled && !IsPreviewMode) return;
            _overlayWindow?.UpdateTelemetry(data);
        }

        /// <summary>
        /// The defaults of 1 and 10 match ResetPosition; MoveToPercent sets these and
        /// ReadCurrentPct refreshes them from an open window.
        /// </summary>
        private double _currentPctX = 1.0;
        private double _currentPctY = 10.0;

        /// <summary>
        /// The overlay's place in percent of the primary screen, the units of OverlaySettings.X/Y.
        /// With no window open they keep the last place applied or read.
        /// </summary>
        public double CurrentPctX { get { ReadCurrentPct(); return _currentPctX; } }
        public double CurrentPctY { get { ReadCurrentPct(); return _currentPctY; } }

        private void ReadCurrentPct()
        {
            // With no window the cached values stand, so the getters return the last place applied
            // or read.
            if (_overlayWindow == null || Application.Current == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_overlayWindow == null) return;
                // Left and Top are in device-independent units; a Left of 192 on a 1920-wide
                // primary screen gives 10.
                _currentPctX = _overlayWindow.Left * 100.0 / SystemParameters.PrimaryScreenWidth;
                _currentPctY = _overlayWindow.Top * 100.0 / SystemParameters.PrimaryScreenHeight;
            });
        }

        /// <summary>
        /// Applies the panel's overlay settings: the FPS line follows ShowFps, the other sensors
        /// follow Metrics and all take Color (each only when set), and the open window takes the
        /// place, scale and opacity. Whether the overlay is on is left to ToggleOverlay.
        /// </summary>
        public void UpdateSettings(OverlaySettings settings)
        {
            // Null settings change nothing, not even the window's place.
            if (settings == null) return;

            if (Config?.Sensors != null)
            {
                // ToList copies the keys so entries can be replaced inside the loop.
                foreach (var key in Config.Sensors.Keys.ToList())
                {
                    var sensor = Config.Sensors[key];
                    // "fps" follows ShowFps; any other key is on when Metrics contains it and off
                    // when Metrics lacks it, so Metrics ["cpu"] turns "cpu" on and "gpu" off. Null
                    // Metrics keeps each sensor's own setting.
                    bool enabled = key == "fps" ? settings.ShowFps : settings.Metrics?.Contains(key) ?? sensor.Enabled;
                    // The with expression copies the sensor record with two fields changed; a null
                    // or empty Color keeps each sensor's own color.
                    Config.Sensors[key] = sensor with { Enabled = enabled, Color = string.IsNullOrEmpty(settings.Color) ? sensor.Color : settings.Color };
                }
                // SaveConfig also pushes the layout to an open window and refreshes the preview.
                SaveConfig(Config);
            }

            if (_overlayWindow != null && Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Scale and opacity go to the open window only and are not stored in Config,
                    // so a window built later does not get them from this class.
                    _overlayWindow?.ApplyScale(settings.Scale);
                    if (_overlayWindow != null) _overlayWindow.Opacity = settings.Opacity;
                });
            }
            // Runs even with no window open, where it only updates the cached percentages.
            MoveToPercent(settings.X, settings.Y);
        }

        /// <summary>
        /// Puts the overlay back at the panel's starting place, 1 % from the left and 10 % from
        /// the top.
        /// </summary>
        public void ResetPosition()
        {
            // Same values as the cached defaults, so CurrentPctX/Y read 1 and 10 afterwards.
            MoveToPercent(1.0, 10.0);
        }

        private void MoveToPercent(double pctX, double pctY)
        {
            // Cached first, so CurrentPctX/Y report the requested place even when no window is
            // moved.
            _currentPctX = pctX;
            _currentPctY = pctY;
            if (_overlayWindow == null || Application.Current == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_overlayWindow == null) return;
                // Turns percent into screen units; 1 % and 10 % on a 1920×1080 primary screen give
                // Left 19.2 and Top 108.
                _overlayWindow.Left = SystemParameters.PrimaryScreenWidth * pctX / 100.0;
                _overlayWindow.Top = SystemParameters.PrimaryScreenHeight * pctY / 100.0;
                // Outside edit mode, re-applying the mode saves the new place as the window's own,
                // so the next window opens there.
                _overlayWindow.SetEditMode(IsEditMode);
            });
        }

        /// <summary>
        /// Rebuilds the open overlay window, which reloads its saved place, checks it against the
        /// screens present now and takes the topmost spot again.
        /// </summary>
        public void ReanchorOverlay()
        {
            // With no window open this does nothing, so it never opens the overlay.
            if (_overlayWindow == null) return;
            HideOverlay();
            // The new window gets Config and edit mode from ShowOverlay but not the scale or
            // opacity set by UpdateSettings.
            ShowOverlay(IsPreviewMode);
        }

        /// <summary>
        /// Turns the overlay on and applies the panel's settings to it.
        /// </summary>
        public void LaunchAndInitialize(OverlaySettings settings)
        {
            // Turning the overlay on first creates the window, so UpdateSettings can then apply
            // scale, opacity and place to it rather than skipping them.
            ToggleOverlay(true);
            UpdateSettings(settings);
        }

        private void SaveState()
        {
            try
            {
                var dir = Path.GetDirectoryName(_settingsPath);
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Only the on flag is written, as {"Enabled":true} or {"Enabled":false}; edit
                // mode, preview and language are not stored.
                var json = JsonSerializer.Serialize(new { Enabled = IsOverlayEnabled });
                File.WriteAllText(_settingsPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayManager] Erro ao salvar estado: {ex.Message}");
            }
        }

        private void LoadState()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    using var doc = JsonDocument.Parse(json);
                    // A file without "Enabled" keeps the default true; a non-boolean value or
                    // malformed JSON throws, the catch swallows it and the flag stays true.
                    if (doc.RootElement.TryGetProperty("Enabled", out var enabled))
                    {
                        IsOverlayEnabled = enabled.GetBoolean();
                    }
                }
                else
                {
                    IsOverlayEnabled = true;
                }
            }
            catch { }
        }
    }
}
