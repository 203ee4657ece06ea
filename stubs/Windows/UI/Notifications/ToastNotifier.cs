// Stand-in for WinRT Windows.UI.Notifications: shows and hides an app's toasts (see ToastFolder). A toast that can't
// be written raises its Failed event.
using System;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotifier
    {
        private readonly string _appId;

        internal ToastNotifier(string appId)
        {
            _appId = appId;
        }

        public void Show(ToastNotification notification)
        {
            try
            {
                ToastFolder.Show(notification, _appId);
            }
            catch (Exception e) when (e is global::System.IO.IOException || e is UnauthorizedAccessException)
            {
                notification.RaiseFailed(e);
            }
        }

        public void Hide(ToastNotification notification) => ToastFolder.Hide(notification);
    }
}
