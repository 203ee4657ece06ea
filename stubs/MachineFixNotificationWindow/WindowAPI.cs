// Stand-in for 047's MachineFixNotificationWindow.WindowAPI (047_MelneTor/src/MachineFixNotificationWindow/WindowAPI.cs:
// the WPF + WebView2 notification window, net8.0-windows, compiled here and not run), for CalmeZo under Mono: the
// window's issues, added or updated by NotificationId as its page keeps them, and its theme are written to
// notification-window.json in the CalmeZo log folder (%LOCALAPPDATA%\Evritra\Vantage\logs\CalmeZo), where a try can
// read what the popup shows. No user answers here, so a notification returns once it is shown.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MachineFixNotificationWindow
{
    public static class WindowAPI
    {
        private static readonly object Sync = new object();

        private static readonly List<JObject> Issues = new List<JObject>();

        private static bool _isDark;

        public static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evritra", "Vantage", "logs", "CalmeZo", "notification-window.json");

        public static void InitWindow()
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                Save();
            }
        }

        public static void NotifyUIThemeChange(bool isDark)
        {
            lock (Sync)
            {
                _isDark = isDark;
                Save();
            }
        }

        public static void NotificationIssueAndWait(string issueJson)
        {
            var issue = JObject.Parse(issueJson);
            lock (Sync)
            {
                Issues.RemoveAll(i => (string)i["NotificationId"] == (string)issue["NotificationId"]);
                Issues.Add(issue);
                Save();
            }
        }

        public static void HideWindowAndClearIssues()
        {
            lock (Sync)
            {
                Issues.Clear();
                Save();
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(new { IsDark = _isDark, Visible = Issues.Count > 0, Issues }, Formatting.Indented));
        }
    }
}
