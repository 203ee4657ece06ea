// Stand-in for WinRT Windows.UI.Notifications: the toast notifier (see ToastFolder).
namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new ToastNotifier(global::System.AppDomain.CurrentDomain.FriendlyName);

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }
}
