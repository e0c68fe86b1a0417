/*
 * Shows a click-through, always-on-top telemetry overlay that the user can switch into an edit
 * mode to drag and rescale, keeping its position and scale in a JSON file. The constructor
 * restores the saved placement through LoadPosition, and SourceInitialized applies the Win32
 * extended styles and z-order once a native handle exists. SetEditMode switches those styles and
 * the edit chrome. The mouse and resize-thumb handlers set _isDragging, which ForceWindowTopmost
 * checks, and they call SavePosition when a gesture ends. UpdateTelemetry caches the latest sample
 * and queues rendering on the dispatcher, where each item is formatted with its per-key
 * SensorConfig and topmost is reasserted under a 3-second throttle.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BrinoRio.Core.Models;
using BrinoRio.Services;

namespace BrinoRio
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// When true the window accepts mouse input and shows the header, border and resize grid;
        /// when false it is click-through. ApplyWin32Styles, ForceWindowTopmost and the mouse
        /// handlers all read it.
        /// </summary>
        private bool _isEditMode = false;
        /// <summary>
        /// Set for the length of a DragMove or resize-thumb gesture, and cleared in the DragMove
        /// finally block, on left mouse up, on drag completion and in SetEditMode.
        /// </summary>
        private bool _isDragging = false; // Flag para proteger contra DragMove reentrância e skip de Topmost
        /// <summary>
        /// Assigned in the constructor before LoadPosition reads it; SavePosition writes Left, Top
        /// and Scale to this file.
        /// </summary>
        private string _configFilePath;
        /// <summary>
        /// Per-sensor style map that GetCfg looks keys up in; ApplySensorConfig replaces it.
        /// </summary>
        private OverlayConfig _currentSensorConfig;
        /// <summary>
        /// Latest sample passed to UpdateTelemetry, kept so ApplySensorConfig can redraw with new
        /// styles without waiting for the next sample; null until the first call.
        /// </summary>
        private HardwareData? _lastTelemetryData;
        /// <summary>
        /// Environment.TickCount64 value of the last topmost reassertion that passed the throttle.
        /// </summary>
        private long _lastTopmostTickMs = 0;
        /// <summary>
        /// Minimum gap between unforced reassertions: if the last one ran at tick 10000, an update
        /// at 12500 (gap 2500) is skipped and one at 13000 goes through.
        /// </summary>
        private const long TOPMOST_THROTTLE_INTERVAL_MS = 3000;

        // Win32 API Constants
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// With WS_EX_LAYERED, this bit lets mouse hit-testing fall through to the window
        /// underneath, which is what makes passive mode click-through.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x00080000;
        /// <summary>
        /// Tool windows are left off the taskbar and Alt+Tab list.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TOPMOST = 0x00000008;
        
        /// <summary>
        /// SetWindowPos flags, OR-ed together in ForceWindowTopmost so that only the z-order
        /// changes.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Sentinel hWndInsertAfter value -1, which places the window in the topmost band above all
        /// non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Reads the extended-style word when called with GWL_EXSTYLE.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Writes back the whole extended-style word, so callers must start from the current value
        /// to keep the other bits.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Used here only to change z-order; position and size arguments are ignored because of the
        /// flags.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Evaluated once per process; it chooses between the monitoring text and the enable-FPS
        /// hint in GetLocalizedMonitoringText.
        /// </summary>
        private static readonly bool _isRunningAsAdmin = 
            new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

        /// <summary>
        /// The order matters here: the XAML elements must exist and the config path must be set
        /// before LoadPosition runs.
        /// </summary>
        public OverlayWindow()
        {
            // Must come first, because LoadPosition calls ApplyScale, which touches the
            // XAML-defined OverlayScaleTransform.
            InitializeComponent();
            // Assigned before LoadPosition, which reads this path.
            _configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "overlay_config.json");
            LoadPosition();

            // Carrega a configuração de sensores atual ou, na falta dela, o preset padrão "Cyberpunk"
            _currentSensorConfig = OverlayManager.Instance.Config ?? OverlayConfig.CreateDefault("Cyberpunk");
        }

        /// <summary>
        /// Runs once the native window handle exists. Before that, WindowInteropHelper.Handle is
        /// IntPtr.Zero, and both helpers below would return without doing anything.
        /// </summary>
        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            // Aplica os atributos nativos do Windows para marcar como transparente para os cliques (passthrough)
            // e não exibir na taskbar.
            ApplyWin32Styles();
            
            // Força prioridade máxima na ordem do Z-Layer de exibição
            Topmost = true;
            // Forced so the first reassertion skips the throttle check.
            ForceWindowTopmost(force: true);
        }

        /// <summary>
        /// The drag/edit check comes before the force check, so even a forced call does nothing
        /// while _isDragging or _isEditMode is set. As a result, SetEditMode(true) leaves z-order
        /// untouched and only the exit path reasserts it.
        /// </summary>
        private void ForceWindowTopmost(bool force = false)
        {
            // Não re-afirma Topmost durante drag-handling ativo — Edit Mode, SetEditMode ou input humano ativo.
            // `force` bypassa o throttle para eventos únicos/críticos (init, EnterEditMode, ExitEditMode).
            bool inDragContext = _isDragging || _isEditMode;
            // Skipping SetWindowPos here keeps it from racing DragMove or resize-thumb handling.
            if (inDragContext) return;

            // Throttle pra reduzir spam de SetWindowPos no overlay de jogo.
            long now = Environment.TickCount64;
            // Unforced calls come from every UpdateTelemetry pass, so this caps them at one per
            // 3000 ms; forced calls always pass.
            if (!force && (now - _lastTopmostTickMs) < TOPMOST_THROTTLE_INTERVAL_MS) return;
            // Stamped before the native call, so an exception in the call below still starts a new
            // throttle interval.
            _lastTopmostTickMs = now;

            // Re-afirma HWND_TOPMOST sem roubar o foco de jogos em fullscreen exclusivo no Windows
            try
            {
                // Zero until the source is initialized; in that case the method silently does
                // nothing.
                IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hWnd != IntPtr.Zero)
                {
                    // NOSIZE and NOMOVE make the zero coordinates irrelevant, NOACTIVATE keeps
                    // focus with the foreground game, and SHOWWINDOW makes sure the window is
                    // shown.
                    const uint SWP_ZORDER_ONLY = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW;
                    SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_ZORDER_ONLY);
                }
            }
            catch { }
        }

        /// <summary>
        /// Read-modify-write of the extended style, so bits this code does not touch are kept.
        /// Failures are ignored and leave the window's current style as it is.
        /// </summary>
        private void ApplyWin32Styles()
        {
            try
            {
                IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hWnd == IntPtr.Zero) return;

                // The current word is read back first; writing only the chosen bits would clear
                // everything else.
                int extendedStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                
                // Edit mode clears only the transparent bit. LAYERED and TOOLWINDOW, set on an
                // earlier passive pass, stay on, so hit-testing returns while the window stays off
                // the taskbar.
                if (_isEditMode)
                {
                    // No modo edição, recebemos os cliques do mouse para arrastar e redimensionar
                    extendedStyle &= ~WS_EX_TRANSPARENT;
                    // Keeps the extended-style topmost bit set in both modes.
                    extendedStyle |= WS_EX_TOPMOST;
                }
                else
                {
                    // No modo passivo, o cursor atravessa a interface e cai no jogo
                    extendedStyle |= WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                }
                
                // The return value is not checked; a failed write leaves the previous style in
                // place.
                SetWindowLong(hWnd, GWL_EXSTYLE, extendedStyle);
            }
            catch { } // Ignora se não estiver rodando no Windows / falhar permissão
        }

        /// <summary>
        /// Updates the flags, then the native styles, then the visuals. Passive mode also saves the
        /// placement, and the method ends with a forced topmost request.
        /// </summary>
        public void SetEditMode(bool isEditMode)
        {
            // Must be set before ApplyWin32Styles, which picks the style set from this flag.
            _isEditMode = isEditMode;
            // Clearing this here also keeps a stale drag flag from blocking the ForceWindowTopmost
            // call at the end.
            _isDragging = false; // Garante que flag de drag está limpa antes de trocar Win32 styles
            ApplyWin32Styles();

            if (_isEditMode)
            {
                EditModeHeader.Visibility = Visibility.Visible;
                EditModeHeaderLabel.Text = GetLocalizedEditModeText();
                // Alpha 230 of 255 keeps the edit background mostly opaque so the handles stay
                // visible over a game.
                MainBorder.Background = new SolidColorBrush(Color.FromArgb(230, 20, 28, 40)); // Fundo escuro semi transparente premium
                MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 153, 0)); // Amber brand
                MainBorder.BorderThickness = new Thickness(2);
                // Shows the resize thumbs whose DragDelta handlers below change the scale.
                ResizeGrid.Visibility = Visibility.Visible;
            }
            else
            {
                // Passive mode hides all edit chrome and leaves a transparent, borderless
                // background.
                EditModeHeader.Visibility = Visibility.Collapsed;
                MainBorder.Background = Brushes.Transparent;
                MainBorder.BorderBrush = Brushes.Transparent;
                MainBorder.BorderThickness = new Thickness(0);
                ResizeGrid.Visibility = Visibility.Collapsed;

                // Salva a posição somente ao bloquear a edição
                SavePosition();
            }

            // Tenta re-elevar prioridade de Z-Order (execução não bloqueante)
            ForceWindowTopmost(force: true);
        }

        /// <summary>
        /// Text for the game-name slot when no game is detected. Running elevated shows a neutral
        /// monitoring label; otherwise it shows a hint to enable FPS in the server. Codes other
        /// than en, es, fr, pl and ru fall back to the Portuguese text.
        /// </summary>
        private string GetLocalizedMonitoringText()
        {
            string lang = OverlayManager.Instance.CurrentLanguage;
            switch (lang)
            {
                case "en": return _isRunningAsAdmin ? "Monitoring..." : "⚠️ Enable FPS in Server";
                case "es": return _isRunningAsAdmin ? "Monitoreando..." : "⚠️ Activa el FPS en Servidor";
                case "fr": return _isRunningAsAdmin ? "Surveillance..." : "⚠️ Activez le FPS sur Serveur";
                case "pl": return _isRunningAsAdmin ? "Monitorowanie..." : "⚠️ Włącz FPS w Serwerze";
                case "ru": return _isRunningAsAdmin ? "Мониторинг..." : "⚠️ Включите FPS в Сервере";
                default: return _isRunningAsAdmin ? "Monitorando..." : "⚠️ Ative o FPS no Servidor";
            }
        }

        /// <summary>
        /// Header text shown in edit mode, with the same language fallback as
        /// GetLocalizedMonitoringText. ApplySensorConfig also calls it so the header follows a
        /// language change.
        /// </summary>
        private string GetLocalizedEditModeText()
        {
            string lang = OverlayManager.Instance.CurrentLanguage;
            switch (lang)
            {
                case "en": return "✦ EDIT MODE: Drag with mouse • Hidden in game? Press Alt+Enter";
                case "es": return "✦ MODO EDICIÓN: Arrastre con el mouse • ¿Oculto? Use Alt+Enter";
                case "fr": return "✦ MODE ÉDITION: Glissez avec la souris • Caché ? Alt+Entrée";
                case "pl": return "✦ TRYB EDYCJI: Przeciągnij myszą • Ukryty w grze? Alt+Enter";
                case "ru": return "✦ РЕЖИМ РЕДАКТИРОВАНИЯ: Перетащите мышью • Скрыт? Alt+Enter";
                default: return "✦ MODO EDIÇÃO: Arraste com o mouse • Jogo cobriu? Use Alt+Enter";
            }
        }

        /// <summary>
        /// Only a single left press in edit mode starts a move. A double click has ClickCount 2 and
        /// falls through, which leaves it to the header's reset handler.
        /// </summary>
        private void Window_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // Permite o arraste da janela apenas em Edit Mode, com clique esquerdo simples (não duplo-clique, não de manejadores
            // resize que já têm tratamento próprio). Protegido contra DragMove reentrante e com savepoint obrigatório em finally.
            if (_isEditMode && e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed && e.ClickCount == 1)
            {
                try
                {
                    // Set before DragMove, which does not return until the mouse button is
                    // released, so topmost reassertion stays off for the whole move.
                    _isDragging = true;
                    DragMove();
                }
                catch (System.InvalidOperationException)
                {
                    // Click foi no borde/manipulador de resize, não na área arrastável válida — DragMove inválido exceção esperada.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the finally block still clears the flag and
                    // saves.
                    Console.WriteLine($"[Overlay] Erro ao mover janela: {ex.Message}");
                }
                finally
                {
                    // The finally block also runs after the InvalidOperationException return, so
                    // every exit path clears the flag and writes the position.
                    _isDragging = false;
                    SavePosition();
                }
            }
        }

        /// <summary>
        /// Covers left releases that do not end inside DragMove, such as after a double click or a
        /// thumb gesture, so the flag never stays set.
        /// </summary>
        private void Window_MouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (_isEditMode && e.ChangedButton == MouseButton.Left)
            {
                _isDragging = false;
                SavePosition();
            }
        }

        /// <summary>
        /// Kept within 0.5 to 3.0 by ApplyScale, and saved rounded to two decimals.
        /// </summary>
        private double _currentScale = 1.0;

        /// <summary>
        /// Clamps, then applies the same factor on both axes; for example 3.4 becomes 3.0 and 0.2
        /// becomes 0.5. The null check covers calls made before the transform exists.
        /// </summary>
        public void ApplyScale(double scale)
        {
            _currentScale = Math.Clamp(scale, 0.5, 3.0);
            if (OverlayScaleTransform != null)
            {
                OverlayScaleTransform.ScaleX = _currentScale;
                OverlayScaleTransform.ScaleY = _currentScale;
            }
        }

        /// <summary>
        /// NaN width and height hand sizing back to SizeToContent. The scale returns to 1.0 and the
        /// result is saved at once.
        /// </summary>
        public void ResetSize()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            Width = double.NaN;
            Height = double.NaN;

            ApplyScale(1.0);
            SavePosition();
        }

        /// <summary>
        /// A double click on the header resets size and scale.
        /// </summary>
        private void EditModeHeader_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ResetSize();
                // Marking the event handled stops it from bubbling further as an ordinary mouse
                // press.
                e.Handled = true; // Stop move logic from interpreting it as drag if it was close
            }
        }

        /// <summary>
        /// Blocks topmost reassertion while a resize thumb is held.
        /// </summary>
        private void OnResizeDragStarted(object? sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDragging = true;
        }

        /// <summary>
        /// Thumb gestures save only on completion, not on every delta.
        /// </summary>
        private void OnResizeDragCompleted(object? sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDragging = false;
            SavePosition();
        }

        /// <summary>
        /// 250 px of horizontal drag equals 1.0 scale: dragging 50 px right from 1.0 gives 1.2.
        /// </summary>
        private void OnResizeRight(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ApplyScale(_currentScale + (e.HorizontalChange / 250.0));
        }

        /// <summary>
        /// 180 px of vertical drag equals 1.0 scale: dragging 36 px down from 1.0 gives 1.2.
        /// </summary>
        private void OnResizeBottom(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ApplyScale(_currentScale + (e.VerticalChange / 180.0));
        }

        /// <summary>
        /// The sign is reversed because dragging the left edge leftward grows the overlay: a -25 px
        /// change from 1.0 gives 1.1.
        /// </summary>
        private void OnResizeLeft(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ApplyScale(_currentScale - (e.HorizontalChange / 250.0));
            // Left moves by the same delta so the window follows the dragged left edge.
            Left += e.HorizontalChange;
        }

        /// <summary>
        /// Dragging up gives a negative VerticalChange, so subtracting it grows the scale, and Top
        /// follows the edge.
        /// </summary>
        private void OnResizeTop(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ApplyScale(_currentScale - (e.VerticalChange / 180.0));
            Top += e.VerticalChange;
        }

        /// <summary>
        /// Corners use a shared 350 px divisor on the summed deltas: +35/+35 from 1.0 gives 70/350
        /// = 0.2, so 1.2.
        /// </summary>
        private void OnResizeBottomRight(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ApplyScale(_currentScale + ((e.HorizontalChange + e.VerticalChange) / 350.0));
        }

        private void OnResizeBottomLeft(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The horizontal delta is negated so that leftward movement grows the scale, like the
            // left edge.
            ApplyScale(_currentScale + ((-e.HorizontalChange + e.VerticalChange) / 350.0));
            Left += e.HorizontalChange;
        }

        private void OnResizeTopRight(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The vertical delta is subtracted so that upward movement grows the scale, like the
            // top edge.
            ApplyScale(_currentScale + ((e.HorizontalChange - e.VerticalChange) / 350.0));
            Top += e.VerticalChange;
        }

        private void OnResizeTopLeft(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Dragging up-left by -35/-35 gives -(-70/350), so the scale rises by 0.2.
            ApplyScale(_currentScale - ((e.HorizontalChange + e.VerticalChange) / 350.0));
            Left += e.HorizontalChange;
            Top += e.VerticalChange;
        }

        /// <summary>
        /// Writes Left, Top and Scale, the same keys that LoadPosition reads back. Any exception is
        /// ignored, so the overlay keeps running without an updated file.
        /// </summary>
        private void SavePosition()
        {
            try
            {
                var dir = Path.GetDirectoryName(_configFilePath);
                // Creates the BrinoRio folder under LocalApplicationData on first save.
                if (!Directory.Exists(dir) && dir != null) Directory.CreateDirectory(dir);

                // Scale is rounded to two decimals, so 1.2345 is stored as 1.23.
                var data = new { Left = Left, Top = Top, Scale = Math.Round(_currentScale, 2) };
                File.WriteAllText(_configFilePath, JsonSerializer.Serialize(data));
            }
            catch { }
        }

        /// <summary>
        /// Restores the saved placement only when both coordinates are present and fall inside the
        /// virtual screen. Otherwise it uses a default near the top-right, always with scale set
        /// from the file or 1.0.
        /// </summary>
        private void LoadPosition()
        {
            // Mensura o overlay no conteúdo real pra não nascer gigante com Width E Height
            // amarrados ao tamanho configurado anteriormente.
            SizeToContent = SizeToContent.WidthAndHeight;
            // NaN clears any explicit size so the window is measured from its content.
            Width = double.NaN;
            Height = double.NaN;

            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    using var doc = JsonDocument.Parse(json);
                    // Both Left and Top must be present; if either is missing, the default
                    // placement below is used.
                    if (doc.RootElement.TryGetProperty("Left", out var l) && doc.RootElement.TryGetProperty("Top", out var t))
                    {
                        // GetDouble throws on a non-numeric value, and the empty catch then sends
                        // control to the default placement.
                        double posLeft = l.GetDouble();
                        double posTop = t.GetDouble();

                        // Valida se a posição está realmente na área visível de algum monitor (útil para multi-monitor)
                        double screenLeft = SystemParameters.VirtualScreenLeft;
                        double screenTop = SystemParameters.VirtualScreenTop;
                        // The 50 px margin requires the top-left corner to sit at least 50 px
                        // inside the right and bottom edges; on a 1920-wide virtual screen
                        // starting at 0, Left must be below 1870.
                        double screenRight = screenLeft + SystemParameters.VirtualScreenWidth - 50;
                        double screenBottom = screenTop + SystemParameters.VirtualScreenHeight - 50;

                        // The bounds are those of the rectangle enclosing all monitors, so the
                        // check is against that rectangle rather than each monitor.
                        if (posLeft >= screenLeft && posTop >= screenTop && posLeft < screenRight && posTop < screenBottom)
                        {
                            Left = posLeft;
                            Top = posTop;
                            
                            // A missing or non-numeric Scale gives 1.0; a stored value outside the
                            // range is clamped by ApplyScale.
                            if (doc.RootElement.TryGetProperty("Scale", out var s) && s.ValueKind == JsonValueKind.Number)
                            {
                                ApplyScale(s.GetDouble());
                            }
                            else
                            {
                                ApplyScale(1.0);
                            }
                            // Returning here skips the default placement below.
                            return;
                        }
                    }
                }
            }
            catch { }

            // Default
            Left = SystemParameters.WorkArea.Width - 300 - 20;
            // Together with the line above, this places the window 320 px in from the primary work
            // area's width and 20 px from the top; a 1920-wide work area gives Left 1600.
            Top = 20;
            ApplyScale(1.0);
        }

        /// <summary>
        /// Swaps in the new style map and redraws right away. A null config is ignored and keeps
        /// the previous map.
        /// </summary>
        public void ApplySensorConfig(OverlayConfig config)
        {
            if (config == null) return;
            _currentSensorConfig = config;
            
            if (_isEditMode)
            {
                // Refreshed here because the header text depends on the current language.
                EditModeHeaderLabel.Text = GetLocalizedEditModeText();
            }
            
            // Context change: re-render the current state
            if (_lastTelemetryData != null)
            {
                // Redraws the last real sample with the new styles.
                UpdateTelemetry(_lastTelemetryData);
            }
            else
            {
                // If we don't have data yet, provide a stunning mock preview for Studio panel visual calibration
                // This lets users see the premium layout, custom colors, bold fonts, and transparency in real-time on the screen
                var mockTelemetry = new HardwareData
                {
                    Fps = 144,
                    Fps1Low = 118,
                    Fps01Low = 95,
                    FrameTime = 6.9,
                    PresentLatency = 4.2,
                    GameName = "DraneDex [STUDIO PREVIEW]",
                    Cpu = new CpuData
                    {
                        Load = 48,
                        Temp = 62,
                        Clock = 4800,
                        Power = 85,
                        MaxCoreLoad = 72
                    },
                    Gpus = new System.Collections.Generic.List<GpuData>
                    {
                        new GpuData
                        {
                            // UpdateTelemetry divides VramUsage and VramTotal by 1024, so 9420 and
                            // 12288 render as 9.2 and 12.0 GB at one decimal place.
                            Load = 98,
                            Temperature = 65,
                            TemperatureHotspot = 76,
                            Clock = 2760,
                            Power = 240,
                            VramUsage = 9420,
                            VramTotal = 12288,
                            Fan = 68
                        }
                    },
                    Ram = new RamData
                    {
                        Percent = 55,
                        UsedGb = 17.6,
                        TotalGb = 32.0
                    },
                    Disk = new DiskData
                    {
                        ReadMbps = 142,
                        WriteMbps = 45
                    }
                };
                // UpdateTelemetry stores this sample in _lastTelemetryData, so later config
                // changes redraw it until a real sample replaces it.
                UpdateTelemetry(mockTelemetry);
            }
        }

        /// <summary>
        /// Falls back to a new white, 14-point, bold Segoe UI style with a shadow when the map, its
        /// Sensors dictionary or the key is missing.
        /// </summary>
        private SensorConfig GetCfg(string key)
        {
            if (_currentSensorConfig != null && _currentSensorConfig.Sensors != null && _currentSensorConfig.Sensors.TryGetValue(key, out var cfg))
                return cfg;
            return new SensorConfig(true, "#FFFFFF", 14, "Shadow", 0, "Segoe UI", "Bold");
        }

        /// <summary>
        /// Rounds, then formats with exactly that many decimals: 6.94 with 1 becomes "6.9". A
        /// DecimalPlaces value outside 0 to 15 makes Math.Round throw, and the catch in
        /// UpdateTelemetry logs it.
        /// </summary>
        private string FormatValue(double val, int decimals, string suffix = "", string prefix = "")
        {
            return $"{prefix}{Math.Round(val, decimals).ToString("F" + decimals)}{suffix}";
        }

        /// <summary>
        /// Caches the sample on the caller's thread, then queues the rendering on the dispatcher,
        /// so it can be called from a background thread. A null sample is ignored.
        /// </summary>
        public void UpdateTelemetry(HardwareData data)
        {
            if (data == null) return;
            _lastTelemetryData = data;

            // BeginInvoke does not wait for the render, so the caller continues at once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // 1. FPS
                    var cfgFps = GetCfg("fps");
                    // Zero or negative values show "--" instead of a number.
                    ItemFps.UpdateItem(data.Fps > 0 ? $"{data.Fps} FPS" : "-- FPS", cfgFps);

                    // 2. FPS 1% Low
                    var cfgFps1Low = GetCfg("fps_1_low");
                    ItemFps1Low.UpdateItem(data.Fps1Low > 0 ? $"1% L: {data.Fps1Low}" : "1% L: --", cfgFps1Low);

                    // 3. FPS 0.1% Low
                    var cfgFps01Low = GetCfg("fps_01_low");
                    ItemFps01Low.UpdateItem(data.Fps01Low > 0 ? $"0.1% L: {data.Fps01Low}" : "0.1% L: --", cfgFps01Low);

                    // 4. Frame Time
                    var cfgFrameTime = GetCfg("frame_time");
                    ItemFrameTime.UpdateItem("FT: " + FormatValue(data.FrameTime, cfgFrameTime.DecimalPlaces, " ms"), cfgFrameTime);

                    // 5. Present Latency
                    var cfgPresentLatency = GetCfg("present_latency");
                    ItemPresentLatency.UpdateItem("Lat: " + FormatValue(data.PresentLatency, cfgPresentLatency.DecimalPlaces, " ms"), cfgPresentLatency);

                    // 6. Nome do Jogo Atual
                    var cfgGameName = GetCfg("game_name");
                    // A blank name or "DESKTOP", compared case-insensitively, counts as no game,
                    // and the localized monitoring text is shown instead.
                    bool isGameRunning = !string.IsNullOrWhiteSpace(data.GameName) && 
                                         !string.Equals(data.GameName, "DESKTOP", StringComparison.OrdinalIgnoreCase);
                    ItemGameName.UpdateItem(isGameRunning ? data.GameName : GetLocalizedMonitoringText(), cfgGameName);

                    // 7-14. GPU (Multi-GPU)
                    if (data.Gpus != null && data.Gpus.Count > 0)
                    {
                        // Only the first GPU in the list is rendered.
                        var gpu = data.Gpus[0]; // Exibe primária no overlay por padrão
                        
                        var cfgGpuLoad = GetCfg("gpu_load");
                        ItemGpuLoad.UpdateItem($"GPU: {gpu.Load}%", cfgGpuLoad);

                        var cfgGpuTemp = GetCfg("gpu_temp");
                        ItemGpuTemp.UpdateItem($"{gpu.Temperature}°C", cfgGpuTemp);

                        var cfgGpuHotspot = GetCfg("gpu_hotspot");
                        ItemGpuHotspot.UpdateItem($"Hot: {gpu.TemperatureHotspot}°C", cfgGpuHotspot);

                        var cfgGpuClock = GetCfg("gpu_clock");
                        ItemGpuClock.UpdateItem($"{gpu.Clock}MHz", cfgGpuClock);

                        var cfgGpuPower = GetCfg("gpu_power");
                        ItemGpuPower.UpdateItem($"{gpu.Power}W", cfgGpuPower);

                        var cfgGpuVramUsed = GetCfg("gpu_vram_used");
                        // VRAM values arrive in MB and are shown in GB: 9420 becomes 9.2 with one
                        // decimal.
                        double vramGb = gpu.VramUsage / 1024.0;
                        ItemGpuVramUsed.UpdateItem("VRAM: " + FormatValue(vramGb, cfgGpuVramUsed.DecimalPlaces, "GB"), cfgGpuVramUsed);

                        var cfgGpuVramTotal = GetCfg("gpu_vram_total");
                        double vramTotalGb = gpu.VramTotal / 1024.0;
                        ItemGpuVramTotal.UpdateItem("/" + FormatValue(vramTotalGb, cfgGpuVramTotal.DecimalPlaces, "GB"), cfgGpuVramTotal);

                        var cfgGpuFan = GetCfg("gpu_fan");
                        ItemGpuFan.UpdateItem($"Fan: {gpu.Fan}%", cfgGpuFan);
                    }
                    else
                    {
                        // With no GPU list, all eight GPU items are collapsed for this pass.
                        ItemGpuLoad.Visibility = Visibility.Collapsed;
                        ItemGpuTemp.Visibility = Visibility.Collapsed;
                        ItemGpuHotspot.Visibility = Visibility.Collapsed;
                        ItemGpuClock.Visibility = Visibility.Collapsed;
                        ItemGpuPower.Visibility = Visibility.Collapsed;
                        ItemGpuVramUsed.Visibility = Visibility.Collapsed;
                        ItemGpuVramTotal.Visibility = Visibility.Collapsed;
                        ItemGpuFan.Visibility = Visibility.Collapsed;
                    }

                    // 15-19. CPU
                    if (data.Cpu != null)
                    {
                        var cfgCpuLoad = GetCfg("cpu_load");
                        ItemCpuLoad.UpdateItem($"CPU: {data.Cpu.Load}%", cfgCpuLoad);

                        var cfgCpuMaxCore = GetCfg("cpu_max_core");
                        ItemCpuMaxCore.UpdateItem($"Max: {data.Cpu.MaxCoreLoad}%", cfgCpuMaxCore);

                        var cfgCpuTemp = GetCfg("cpu_temp");
                        ItemCpuTemp.UpdateItem($"{data.Cpu.Temp}°C", cfgCpuTemp);

                        var cfgCpuClock = GetCfg("cpu_clock");
                        ItemCpuClock.UpdateItem($"{data.Cpu.Clock}MHz", cfgCpuClock);

                        var cfgCpuPower = GetCfg("cpu_power");
                        ItemCpuPower.UpdateItem($"{data.Cpu.Power}W", cfgCpuPower);
                    }
                    else
                    {
                        // A null Cpu collapses its five items.
                        ItemCpuLoad.Visibility = Visibility.Collapsed;
                        ItemCpuMaxCore.Visibility = Visibility.Collapsed;
                        ItemCpuTemp.Visibility = Visibility.Collapsed;
                        ItemCpuClock.Visibility = Visibility.Collapsed;
                        ItemCpuPower.Visibility = Visibility.Collapsed;
                    }

                    // 20-21. RAM
                    if (data.Ram != null)
                    {
                        var cfgRamUsed = GetCfg("ram_used");
                        ItemRamUsed.UpdateItem("RAM: " + FormatValue(data.Ram.UsedGb, cfgRamUsed.DecimalPlaces, "GB"), cfgRamUsed);

                        var cfgRamPercent = GetCfg("ram_percent");
                        ItemRamPercent.UpdateItem($"({data.Ram.Percent}%)", cfgRamPercent);
                    }
                    else
                    {
                        // Likewise, a null Ram or Disk hides its items.
                        ItemRamUsed.Visibility = Visibility.Collapsed;
                        ItemRamPercent.Visibility = Visibility.Collapsed;
                    }

                    // 22-23. Disk
                    if (data.Disk != null)
                    {
                        var cfgDiskRead = GetCfg("disk_read");
                        ItemDiskRead.UpdateItem($"DSK R: {data.Disk.ReadMbps}MB/s", cfgDiskRead);

                        var cfgDiskWrite = GetCfg("disk_write");
                        ItemDiskWrite.UpdateItem($"W: {data.Disk.WriteMbps}MB/s", cfgDiskWrite);
                    }
                    else
                    {
                        ItemDiskRead.Visibility = Visibility.Collapsed;
                        ItemDiskWrite.Visibility = Visibility.Collapsed;
                    }

                    // Se o jogo está num outro monitor ou fullscreen exclusivo já passou, re-estabelece o HWND_TOPMOST
                    // (ignorado enquanto o usuário está em Edit Mode/drag).
                    ForceWindowTopmost();
                 }
                 catch (Exception ex)
                 {
                     // An exception ends the pass at the item that failed, so the items after it
                     // keep their previous text until the next update.
                     Console.WriteLine($"[Overlay] Erro na atualização de UI: {ex.Message}");
                 }
             }));
        }
    }
}
