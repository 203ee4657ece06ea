using System.Runtime.InteropServices;
using System.Windows;

namespace GarneVel.Utilities
{
    /// <summary>The user32/shcore calls the windows make: focus, z-order, cursor position and per-monitor DPI.</summary>
    public static class WindowsApiHelper
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint flags);

        public static bool IsWindowActive(IntPtr hwnd)
        {
            return hwnd != IntPtr.Zero && GetForegroundWindow() == hwnd;
        }

        /// <summary>The screen's effective DPI as a scale (1.0 at 96 DPI); throws when the monitor can't tell.</summary>
        public static DpiScale GetDpiScaleForScreen(System.Windows.Forms.Screen screen)
        {
            var center = new System.Drawing.Point(screen.Bounds.Left + screen.Bounds.Width / 2, screen.Bounds.Top + screen.Bounds.Height / 2);
            var monitor = MonitorFromPoint(center, 2 /* MONITOR_DEFAULTTONEAREST */);
            Marshal.ThrowExceptionForHR(GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out var dpiX, out var dpiY));
            return new DpiScale(dpiX / 96.0, dpiY / 96.0);
        }

        public static class CursorPosition
        {
            [DllImport("user32.dll")]
            private static extern bool GetCursorPos(out System.Drawing.Point point);

            /// <summary>The cursor in screen pixels.</summary>
            public static System.Drawing.Point GetCursorPosition()
            {
                GetCursorPos(out var point);
                return point;
            }
        }
    }
}
