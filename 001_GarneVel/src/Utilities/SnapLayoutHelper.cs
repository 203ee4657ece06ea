using System.Windows;
using System.Windows.Interop;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Lets Windows 11 show its snap layouts over a custom maximize button: hit tests over the button answer
    /// HTMAXBUTTON. (Window hook: compiles here, does not run.)
    /// </summary>
    public class SnapLayoutHelper
    {
        private const int WmNcHitTest = 0x0084;
        private const int HtMaxButton = 9;
        private readonly FrameworkElement _button;

        public SnapLayoutHelper(Window window, FrameworkElement maximizeButton)
        {
            _button = maximizeButton;
            window.SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmNcHitTest || !_button.IsVisible)
            {
                return IntPtr.Zero;
            }
            var point = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
            var topLeft = _button.PointToScreen(new Point(0, 0));
            var bottomRight = _button.PointToScreen(new Point(_button.ActualWidth, _button.ActualHeight));
            if (new Rect(topLeft, bottomRight).Contains(point))
            {
                handled = true;
                return new IntPtr(HtMaxButton);
            }
            return IntPtr.Zero;
        }
    }
}
