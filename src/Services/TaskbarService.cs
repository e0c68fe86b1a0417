/*
 * Sets or clears the ACCENT_ENABLE_ACRYLICBLURBEHIND accent on the primary taskbar and on each
 * secondary taskbar through user32's SetWindowCompositionAttribute. SetTranslucent records the
 * wanted state, applies it at once and, while it is on, keeps a timer that re-applies it every 2.5
 * seconds. One lock covers the flag, the timer and every apply, so a timer tick cannot land
 * between a restore and its flag change. Native errors are written to the console and not thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrinoRio.Services
{
    public class TaskbarService
    {
        /// <summary>
        /// Lazy builds the single instance once, even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<TaskbarService> _instance = new Lazy<TaskbarService>(() => new TaskbarService());
        public static TaskbarService Instance => _instance.Value;

        private bool _isTranslucent = false;
        public bool IsTranslucent => _isTranslucent;
        /// <summary>
        /// Non-null only while translucency is on; each SetTranslucent call disposes and replaces
        /// it.
        /// </summary>
        private Timer _refreshTimer;
        private readonly object _lock = new object();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        private enum WindowCompositionAttribute
        {
            /// <summary>
            /// The only attribute used; it tells the call that Data points to an AccentPolicy.
            /// </summary>
            WCA_ACCENT_POLICY = 19
        }

        private enum AccentState
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
            ACCENT_ENABLE_HOSTBACKDROP = 5
        }

        /// <summary>
        /// Sequential layout keeps the field order when the struct is copied to native memory: four
        /// 4-byte fields, 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public AccentState AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        /// <summary>
        /// Data points to the unmanaged copy of an AccentPolicy, and SizeOfData carries its byte
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public WindowCompositionAttribute Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        public void SetTranslucent(bool enabled)
        {
            lock (_lock)
            {
                _isTranslucent = enabled;
                ApplyToAllTaskbars(enabled);

                // Disposing the old timer first keeps at most one timer alive; a tick already
                // running still waits for the lock and then checks the flag.
                _refreshTimer?.Dispose();
                _refreshTimer = null;

                if (enabled)
                {
                    // Re-apply periodically in case the shell resets the taskbar style
                    _refreshTimer = new Timer(_ =>
                    {
                        // Under the lock, a refresh cannot run between a restore and its state.
                        lock (_lock) if (_isTranslucent) ApplyToAllTaskbars(true);
                    }, null, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(2.5));
                }
            }
        }

        /// <summary>
        /// Clears the accent on all taskbars and stops the refresh timer.
        /// </summary>
        public void RestoreDefault() => SetTranslucent(false);

        private void ApplyToAllTaskbars(bool enabled)
        {
            try
            {
                // A zero handle, such as when no taskbar window exists, skips the primary taskbar.
                IntPtr primary = FindWindow("Shell_TrayWnd", null);
                if (primary != IntPtr.Zero) ApplyToHwnd(primary, enabled);

                IntPtr secondary = IntPtr.Zero;
                // With no parent, FindWindowEx searches top-level windows and resumes after the
                // last handle found, so the loop visits each secondary taskbar and stops at zero.
                while ((secondary = FindWindowEx(IntPtr.Zero, secondary, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
                    ApplyToHwnd(secondary, enabled);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TaskbarService] Erro ao aplicar translucidêz: {ex.Message}");
            }
        }

        private void ApplyToHwnd(IntPtr hwnd, bool enabled)
        {
            try
            {
                var accent = new AccentPolicy();
                if (enabled)
                {
                    accent.AccentState = AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND;
                    accent.AccentFlags = 2;
                    accent.GradientColor = 0x01000000;
                }
                else
                {
                    accent.AccentState = AccentState.ACCENT_DISABLED;
                    accent.AccentFlags = 0x00;
                    accent.GradientColor = 0x00000000;
                }

                // The native call takes a pointer, so the struct is copied into HGlobal memory,
                // which the finally block frees even if the call throws; the call's return value
                // is not checked.
                int size = Marshal.SizeOf(accent);
                IntPtr ptr = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(accent, ptr, false);
                    var data = new WindowCompositionAttributeData
                    {
                        Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                        Data = ptr,
                        SizeOfData = size
                    };
                    SetWindowCompositionAttribute(hwnd, ref data);
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TaskbarService] ApplyToHwnd(0x{hwnd.ToInt64():X}) falhou: {ex.Message}");
            }
        }
    }
}
