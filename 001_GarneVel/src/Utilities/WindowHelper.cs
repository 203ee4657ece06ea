using System.Windows;

namespace GarneVel.Utilities
{
    /// <summary>Places windows against the taskbar: screen working areas are in pixels, window sizes in WPF units.</summary>
    public static class WindowHelper
    {
        /// <summary>The top that puts a window of this height on the bottom of the anchor's working area.</summary>
        public static double CalculateAnchoredTop(System.Windows.Forms.Screen screen, System.Drawing.Point anchorPoint, double windowHeight, double dpiScaleY)
        {
            return Math.Max(screen.WorkingArea.Top / dpiScaleY, screen.WorkingArea.Bottom / dpiScaleY - windowHeight);
        }

        /// <summary>Centres the window on the anchor horizontally, on the working area's bottom, kept inside the working area.</summary>
        public static (double targetLeft, double targetTop) CalculateConstrainedPosition(System.Windows.Forms.Screen screen,
            System.Drawing.Point anchorPoint, double windowWidth, double windowHeight, double dpiScaleX, double dpiScaleY)
        {
            var area = screen.WorkingArea;
            var left = anchorPoint.X / dpiScaleX - windowWidth / 2;
            left = Math.Min(Math.Max(left, area.Left / dpiScaleX), area.Right / dpiScaleX - windowWidth);
            return (left, CalculateAnchoredTop(screen, anchorPoint, windowHeight, dpiScaleY));
        }

        /// <summary>A maximized borderless window would cover the taskbar: its maximum size is held to the working area.</summary>
        public static void FixCoverTaskBarWhenMaxmized(Window window)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(window).Handle);
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
            window.MaxHeight = screen.WorkingArea.Height / dpi.DpiScaleY;
            window.MaxWidth = screen.WorkingArea.Width / dpi.DpiScaleX;
        }
    }
}
