using System.Windows;
using System.Windows.Media;

namespace GarneVel.Utilities
{
    /// <summary>Converts WPF units to screen pixels at the main window's DPI (for example 1 is 1.5 at 150%).</summary>
    public static class ScreenHelper
    {
        public static double ToScreenDpi(double value)
        {
            var window = Application.Current?.MainWindow;
            var scale = window != null ? VisualTreeHelper.GetDpi(window).DpiScaleX : 1.0;
            return value * scale;
        }
    }
}
