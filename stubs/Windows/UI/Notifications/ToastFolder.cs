// Stand-in for the Windows notification centre: each toast shown is written, as its XML, to the toast folder
// (environment variable TOAST_FOLDER, default <temp>/Evritra/toasts) as <id>.xml. A try answers a toast by writing
// beside it <id>.activated (content: the activation arguments, e.g. "action=Start") or <id>.dismissed (content: a
// ToastDismissalReason, UserCanceled when empty); the program that showed it is told through the toast's events and
// ToastNotificationManagerCompat.OnActivated, and the answer file is removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Windows.UI.Notifications
{
    internal static class ToastFolder
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, ToastNotification> Shown = new Dictionary<string, ToastNotification>();
        private static Timer _poll;
        private static int _count;

        /// <summary>Raised for every activation answered in the folder (the compat manager's OnActivated).</summary>
        internal static event Action<string> Activated;

        public static string Path
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TOAST_FOLDER");
                return string.IsNullOrEmpty(path) ? global::System.IO.Path.Combine(global::System.IO.Path.GetTempPath(), "Evritra", "toasts") : path;
            }
        }

        public static void Show(ToastNotification toast, string appId)
        {
            var id = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _count)}-{Name(appId)}-{Name(toast.Tag ?? "toast")}";
            Directory.CreateDirectory(Path);
            File.WriteAllText(global::System.IO.Path.Combine(Path, id + ".xml"), toast.Content.GetXml());
            lock (Sync)
            {
                toast.Id = id;
                Shown[id] = toast;
            }
            Watch();
        }

        public static void Hide(ToastNotification toast)
        {
            lock (Sync)
            {
                if (toast.Id == null || !Shown.Remove(toast.Id))
                    return;
            }
            File.Delete(global::System.IO.Path.Combine(Path, toast.Id + ".xml"));
            toast.RaiseDismissed(ToastDismissalReason.ApplicationHidden);
        }

        /// <summary>Removes every toast shown.</summary>
        public static void Clear()
        {
            lock (Sync)
                Shown.Clear();
            if (Directory.Exists(Path))
                foreach (var file in Directory.GetFiles(Path, "*.xml"))
                    File.Delete(file);
        }

        internal static void Watch()
        {
            lock (Sync)
                _poll = _poll ?? new Timer(_ => Poll(), null, 250, 250);
        }

        private static void Poll()
        {
            if (!Directory.Exists(Path))
                return;
            foreach (var file in Directory.GetFiles(Path).Where(f => f.EndsWith(".activated") || f.EndsWith(".dismissed")))
            {
                string answer;
                try
                {
                    answer = File.ReadAllText(file).Trim();
                    File.Delete(file);
                }
                catch (IOException)
                {
                    continue; // still being written
                }
                var id = global::System.IO.Path.GetFileNameWithoutExtension(file);
                ToastNotification toast;
                lock (Sync)
                    Shown.TryGetValue(id, out toast);
                if (file.EndsWith(".activated"))
                {
                    toast?.RaiseActivated(answer);
                    Activated?.Invoke(answer);
                }
                else if (toast != null)
                {
                    lock (Sync)
                        Shown.Remove(id);
                    File.Delete(global::System.IO.Path.Combine(Path, id + ".xml"));
                    toast.RaiseDismissed(Enum.TryParse(answer, true, out ToastDismissalReason reason) ? reason : ToastDismissalReason.UserCanceled);
                }
            }
        }

        private static string Name(string text) => new string((text ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '_').ToArray());
    }
}
