/*
 * Process-wide static slots for the main window, its WebView2 control and the shutdown flag.
 */
using ObnoRo.UserControls;
using System.Windows.Forms;

namespace ObnoRo
{
    public class WidgetApp
    {
        public static WidgetWebView2 WebView2 { set; get; }
        public static bool IsShuttingDown { get; set; }
        public static Form MainWnd { set; get; }
    }
}
