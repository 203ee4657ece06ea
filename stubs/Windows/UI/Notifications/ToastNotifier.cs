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

        /// <summary>
        /// The user's choice for the app, as Windows keeps it: HKCU ...\Notifications\Settings\&lt;app id&gt; Enabled = 0
        /// turns its toasts off.
        /// </summary>
        public NotificationSetting Setting
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + _appId))
                {
                    return key?.GetValue("Enabled") is int enabled && enabled == 0 ? NotificationSetting.DisabledForApplication : NotificationSetting.Enabled;
                }
            }
        }
    }
}
