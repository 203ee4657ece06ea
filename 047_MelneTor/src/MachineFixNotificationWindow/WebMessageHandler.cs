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
