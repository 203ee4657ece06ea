using System;
using Vanara.PInvoke;
using WifiManager.Win32;
using static Vanara.PInvoke.WlanApi;

namespace WifiManager.Win32.BaseMethod
{
    /// <summary>
    /// Receives the WLAN service's notifications (all sources) on a session of its own and raises them. With no WLAN
    /// service nothing is received.
    /// </summary>
    public class WlanNotificationClient : IDisposable
    {
        private readonly SafeHWLANSESSION _session;
        private readonly WLAN_NOTIFICATION_CALLBACK _callback;

        public event EventHandler<NativeMethod.WLAN_NOTIFICATION_DATA> NotificationReceived;

        public WlanNotificationClient()
        {
            _callback = OnNotification;
            if (WlanOpenHandle(Interop.NativeMethods.WLAN_CLIENT_VERSION_2, IntPtr.Zero, out _, out _session).Succeeded)
            {
                WlanRegisterNotification(_session, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ALL, false, _callback, IntPtr.Zero, IntPtr.Zero, out _);
            }
        }

        private void OnNotification(ref WLAN_NOTIFICATION_DATA data, IntPtr context)
        {
            NotificationReceived?.Invoke(this, new NativeMethod.WLAN_NOTIFICATION_DATA
            {
                NotificationSource = (uint)data.NotificationSource,
                NotificationCode = data.NotificationCode,
                InterfaceGuid = data.InterfaceGuid,
                dwDataSize = data.dwDataSize,
                pData = data.pData
            });
        }

        public void Dispose()
        {
            if (!_session.IsInvalid)
            {
                WlanRegisterNotification(_session, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_NONE, false, null, IntPtr.Zero, IntPtr.Zero, out _);
            }
            _session.Dispose();
        }
    }
}
