using System.Windows;

namespace MelneTor
{
    /// <summary>
    /// The app's main window: the notification window, which sets itself here when it is made.
    /// </summary>
    public static class WidgetApp
    {
        public static Window MainWnd { get; set; }
    }
}
