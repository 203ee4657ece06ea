using MelneTor;
using MelneTor.Utils;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Interop;

namespace MachineFixNotificationWindow
{
    /// <summary>
    /// These classes are Newtonsoft.Json targets. Their public fields are matched to the JSON
    /// property names.
    /// </summary>
    /// <summary>
    /// Handles the notification page's messages on the window's thread: "WindowControl" (WindowControlMessage: show,
    /// hide or close the window, or drag it) and "ResizeWindow" (ResizeWindowMessage: the size the page needs).
    /// _isShow tells whether the window shows; _isMoved that the user moved it (it then keeps its place).
    /// </summary>
    public static class WebMessageHandler
    {
        public static bool _isMoved;

        public static bool _isShow;

        public static void HandleWebViewMessage(WebMessage message)
        {
            var window = WidgetApp.MainWnd;
            if (message == null || window == null)
            {
                return;
            }

            window.Dispatcher.Invoke(() =>
            {
                switch (message.MessageType)
                {
                    case "WindowControl":
                        var control = JsonConvert.DeserializeObject<WindowControlMessage>(message.Message ?? "{}");
                        switch (control?.WindowControlType?.ToLowerInvariant())
                        {
                            case "show":
                                window.Show();
                                _isShow = true;
                                break;
                            case "hide":
                            case "close":
                                window.Hide();
                                _isShow = false;
                                break;
                            case "drag":
                                (window as TorneRen.NotificationWindow)?.StartDrag();
                                break;
                        }

                        break;
                    case "ResizeWindow":
                        var size = JsonConvert.DeserializeObject<ResizeWindowMessage>(message.Message ?? "{}");
                        if (size != null && size.width > 0 && size.height > 0)
                        {
                            window.Width = size.width;
                            window.Height = size.height;
                        }

                        break;
                }
            });
        }
    }

    public class WebMessage
    {
        public string? MessageType;
        public string? Message;
    }

    public class WindowControlMessage
    {
        public string? WindowControlType;
        public string? Data;
    }

    public class ResizeWindowMessage
    {
        public int width;
        public int height;

        public bool only_one;
    }
}
