// Stand-in for WinRT Windows.UI.Notifications: the toast notifier and the toasts shown (see ToastFolder).
namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier() => new ToastNotifier(global::System.AppDomain.CurrentDomain.FriendlyName);

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }

    public sealed class ToastNotificationHistory
    {
        internal ToastNotificationHistory()
        {
        }

        public void Clear() => ToastFolder.Remove(null, null);

        public void Remove(string tag) => ToastFolder.Remove(tag, null);

        public void Remove(string tag, string group) => ToastFolder.Remove(tag, group);
    }
}
