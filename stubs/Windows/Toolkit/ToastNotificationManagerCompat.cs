// Stand-in for the desktop half of Microsoft.Toolkit.Uwp.Notifications (its ToastNotificationManagerCompat family
// needs the Windows SDK; the content builder comes from the served package): shows toasts through the toast folder
// and raises OnActivated for each activation answered there (see Windows.UI.Notifications.ToastFolder).
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
        private static OnActivated _onActivated;

        static ToastNotificationManagerCompat()
        {
            ToastFolder.Activated += arguments => _onActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(arguments));
        }

        public static event OnActivated OnActivated
        {
            add
            {
                _onActivated += value;
                ToastFolder.Watch();
            }
            remove => _onActivated -= value;
        }

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

        public static ToastNotifierCompat CreateToastNotifier() => new ToastNotifierCompat();
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument)
        {
            Argument = argument;
        }

        public string Argument { get; }
    }

    public sealed class ToastNotifierCompat
    {
        private readonly ToastNotifier _notifier = ToastNotificationManager.CreateToastNotifier();

        internal ToastNotifierCompat()
        {
        }

        public void Show(ToastNotification toast) => _notifier.Show(toast);
    }

    public sealed class ToastNotificationHistoryCompat
    {
        internal ToastNotificationHistoryCompat()
        {
        }

        public void Clear() => ToastFolder.Clear();
    }

    public static class ToastContentExtensions
    {
        /// <summary>The toast's XML as a document (the served netstandard library gives it as text only).</summary>
        public static Windows.Data.Xml.Dom.XmlDocument GetXml(this ToastContent content)
        {
            var document = new Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(content.GetContent());
            return document;
        }
    }
}
