// Stand-in for WinRT Windows.UI.Notifications: whether an app's toasts may show (see ToastNotifier.Setting).
namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled = 0,
        DisabledForApplication = 1,
    }
}
