/*
 * Turns WLAN connect and disconnect notifications into WlanNotificationEvent events on the event
 * pump, through a lazily created singleton. The constructor opens a WLAN client handle. Start
 * registers a callback for MSM notifications and starts a background thread that watches the
 * WlanSvc service. Each time that service stops and then runs again, the thread closes and reopens
 * the client handle and registers the callback again. The client handle is guarded by _wlanLock
 * because both the monitor thread and the callers of Start, Stop and Dispose touch it. The
 * service-monitor fields are set up before the thread starts and released only after it has been
 * joined.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Vanara.PInvoke;
using static Vanara.PInvoke.WlanApi;

#nullable enable

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Event source for Wlan events.
    /// </summary>
    internal class WlanEventSource : IKnownEventSource, IDisposable
    {
        private const uint WlanClientVersion = 2;

        private const string WlanSvcName = "WlanSvc";

        private readonly object _wlanLock = new object();

        /// <summary>
        /// Null or invalid whenever opening failed, so each WLAN API call checks it first.
        /// </summary>
        private SafeHWLANSESSION? _clientHandle;

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable by the garbage
        /// collector for as long as the registration lasts.
        /// </summary>
        private WLAN_NOTIFICATION_CALLBACK? _notificationCallback;
        private AdvApi32.SafeSC_HANDLE? _svcHandle;
        /// <summary>
        /// Unmanaged block sized for one SERVICE_NOTIFY_2, reused for every status-change
        /// registration and freed in StopSvcMonitor.
        /// </summary>
        private nint _svcNotifyBuffer;
        private AdvApi32.PFN_SC_NOTIFY_CALLBACK? _svcNotifyCallback;
        /// <summary>
        /// Manual-reset event that, once set, ends every pending wait of the monitor thread.
        /// </summary>
        private Kernel32.SafeEventHandle? _svcStopEvent;
        private readonly Thread _svcMonitorThread;
        /// <summary>
        /// State reported by the last successful SCM callback; it is reset before each wait and
        /// compared against the state being waited for.
        /// </summary>
        private AdvApi32.SERVICE_NOTIFY_FLAGS _svcLastTriggered;

        private static readonly Lazy<WlanEventSource> InstanceLazy =
            new Lazy<WlanEventSource>(() => new WlanEventSource());

        private bool _disposed;

        private WlanEventSource()
        {
            // The thread is only created here; StartSvcMonitor starts it once the service handle,
            // the buffer and the stop event exist.
            this._svcMonitorThread = new Thread(this.SvcMonitorLoop) { IsBackground = true, Name = "WlanSvcMonitor" };
            // A failed open is only logged, and later registration calls then return without
            // effect.
            this.OpenWlanHandle();
        }

        public static WlanEventSource Instance => InstanceLazy.Value;

        /// <summary>
        /// Start listening wlan changed events.
        /// </summary>
        public void Start()
        {
            this.RegisterNotification();
            this.StartSvcMonitor();
        }

        /// <summary>
        /// Stop listening wlan changed events.
        /// </summary>
        public void Stop()
        {
            // Stops the monitor first so it cannot re-register the callback after
            // UnregisterNotification has run.
            this.StopSvcMonitor();
            this.UnregisterNotification();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing. With disposing false nothing is released and only the flag
            // is set.
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this.StopSvcMonitor();
                this.CloseWlanHandle();
            }

            this._disposed = true;
        }

        // Broadcast a wlan state event to all addins
        private static void FireWlanEvent(WlanEventTrigger trigger)
        {
            var args = new WlanEventArgs { Trigger = trigger };
            var eventRaw = new Utilities.EventHub.EventArgs.Event
                           {
                               Name = "WlanNotificationEvent", EventArgs = args.ToJson()
                           };
            EventPump.Instance.FireEvent(eventRaw);
        }

        #region WlanNotification

        // Open wlan handle
        private void OpenWlanHandle()
        {
            try
            {
                lock (this._wlanLock)
                {
                    // Requests client version 2 and discards the negotiated version; the handle is
                    // written directly into the field while the lock is held.
                    var result = WlanOpenHandle(WlanClientVersion, IntPtr.Zero, out _, out this._clientHandle);
                    if (result.Failed || this._clientHandle == null || this._clientHandle.IsInvalid)
                    {
                        LogUtil.Logger.Warn($"WlanEventSource: failed to open wlan handle, error code: {result}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WlanEventSource: open wlan handle failed: " + ex.Message);
            }
        }

        // Close wlan handle
        private void CloseWlanHandle()
        {
            lock (this._wlanLock)
            {
                this._clientHandle?.Dispose();
                this._clientHandle = null;
            }
        }

        // Re-register notification because the handler might be disposed after service restart.
        private void ReRegisterNotification()
        {
            // Runs on the monitor thread each time WlanSvc has gone from stopped to running.
            // RegisterNotification reassigns the callback delegate, but it still points at the
            // same method.
            this.CloseWlanHandle();
            this.OpenWlanHandle();
            this.RegisterNotification();
        }

        // Register for wlan notification
        private void RegisterNotification()
        {
            try
            {
                this._notificationCallback = this.OnWlanNotification;
                lock (this._wlanLock)
                {
                    if (this._clientHandle == null || this._clientHandle.IsInvalid)
                    {
                        return;
                    }

                    // Only MSM notifications are requested, with duplicate registrations not
                    // ignored and no context pointer.
                    WlanRegisterNotification(
                        this._clientHandle,
                        WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM,
                        false,
                        this._notificationCallback,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out _);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WlanEventSource: register notification failed: " + ex.Message);
            }
        }

        // Unregister wlan notification
        private void UnregisterNotification()
        {
            try
            {
                lock (this._wlanLock)
                {
                    if (this._clientHandle == null || this._clientHandle.IsInvalid)
                    {
                        return;
                    }

                    // Registering the NONE source replaces the earlier registration, which turns
                    // notifications off for this handle.
                    WlanRegisterNotification(
                        this._clientHandle,
                        WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_NONE,
                        false,
                        this._notificationCallback,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out _);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WlanEventSource: unregister notification failed: " + ex.Message);
            }
        }

        private void OnWlanNotification(
            ref WLAN_NOTIFICATION_DATA notification,
            nint context)
        {
            // Exceptions are caught here so none propagate back into the native caller of the
            // callback.
            try
            {
                if (notification.NotificationSource != WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM)
                {
                    return;
                }

                // Connect MSM notification code: https://msdn.microsoft.com/en-us/library/windows/desktop/dd316506.aspx
                switch ((WLAN_NOTIFICATION_MSM)notification.NotificationCode)
                {
                    case WLAN_NOTIFICATION_MSM.wlan_notification_msm_connected:
                        FireWlanEvent(WlanEventTrigger.Connected);
                        break;

                    case WLAN_NOTIFICATION_MSM.wlan_notification_msm_disconnected:
                        FireWlanEvent(WlanEventTrigger.Disconnected);
                        break;

                    default: break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("WlanEventSource: dispatch notification failed: " + ex.Message);
            }
        }

        #endregion

        #region Service Monitor

        /// <summary>
        /// Start monitoring WLAN service stopped and resume events to re-register notifications,
        /// since the client handle or SCM handle might be disposed after service restarts.
        /// </summary>
        private void StartSvcMonitor()
        {
            try
            {
                // If WlanSvc cannot be opened, no buffer, event or thread is created, and WLAN
                // notifications are not re-registered after service restarts.
                if (!this.OpenWlanSvcHandle())
                {
                    return;
                }

                this._svcNotifyBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<AdvApi32.SERVICE_NOTIFY_2>());
                this._svcNotifyCallback = this.OnSvcStatusChanged;
                // Manual-reset and initially unset, so the thread keeps waiting until
                // StopSvcMonitor sets it, and it then stays set for any later wait.
                this._svcStopEvent = Kernel32.CreateEvent(null, true, false);
                this._svcMonitorThread.Start();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WlanSvcMonitor: start failed: {ex}");
            }
        }

        /// <summary>
        /// Stop the monitoring thread and release its handle.
        /// </summary>
        private void StopSvcMonitor()
        {
            try
            {
                // Setting the stop event and joining before releasing the handles and the buffer
                // ensures the thread is no longer waiting on or registering with them.
                if (this._svcMonitorThread.IsAlive)
                {
                    Kernel32.SetEvent(this._svcStopEvent);
                    this._svcMonitorThread.Join();
                }

                this._svcHandle?.Dispose();
                this._svcHandle = null;

                this._svcStopEvent?.Dispose();
                this._svcStopEvent = null;

                if (this._svcNotifyBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this._svcNotifyBuffer);
                    this._svcNotifyBuffer = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WlanSvcMonitor: stop failed: {ex}");
            }
        }

        private bool OpenWlanSvcHandle()
        {
            // The manager handle is needed only to open the service and is closed on return; the
            // service handle itself is kept in _svcHandle.
            using var scHandle = AdvApi32.OpenSCManager(null, null, AdvApi32.ScManagerAccessTypes.SC_MANAGER_CONNECT);
            if (scHandle.IsInvalid)
            {
                LogUtil.Logger.Warn($"WlanSvcMonitor: failed to open SCM, error code: {Kernel32.GetLastError()}");
                return false;
            }

            this._svcHandle = AdvApi32.OpenService(
                scHandle,
                WlanSvcName,
                AdvApi32.ServiceAccessTypes.SERVICE_QUERY_STATUS);
            if (this._svcHandle.IsInvalid)
            {
                LogUtil.Logger.Warn(
                    $"WlanSvcMonitor: failed to open {WlanSvcName}, error code: {Kernel32.GetLastError()}");
                return false;
            }

            return true;
        }

        private void SvcMonitorLoop()
        {
            try
            {
                // Each iteration is one restart: wait for stopped, then for running, then
                // re-register. Example: if WlanSvc is running at start, the first wait blocks
                // until it stops; if it is already stopped, SCM reports that state right away and
                // the loop moves on to waiting for running.
                while (this.WaitForSvcState(AdvApi32.SERVICE_NOTIFY_FLAGS.SERVICE_NOTIFY_STOPPED) &&
                       this.WaitForSvcState(AdvApi32.SERVICE_NOTIFY_FLAGS.SERVICE_NOTIFY_RUNNING))
                {
                    this.ReRegisterNotification();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WlanSvcMonitor: loop crashed: {ex}");
            }
        }

        /// <summary>
        /// Wait for the specified state.
        /// If the stop event triggered, return false to exit the thread.
        /// </summary>
        /// <param name="flag">The state to wait.</param>
        /// <returns>True if the specified state reached, false if the thread should be stopped.</returns>
        private bool WaitForSvcState(AdvApi32.SERVICE_NOTIFY_FLAGS flag)
        {
            // Cleared so a result left over from the previous wait cannot satisfy this one.
            this._svcLastTriggered = default;

            // Register before every wait, because the registration is one-shot.
            this.RegisterSvcNotify(flag);

            // The alertable wait returns early after the queued callback has run, so the loop
            // rechecks the flag. Any result other than WAIT_OBJECT_0 keeps waiting, and because
            // the callback and the check run on this same thread, the field needs no lock.
            while (this._svcLastTriggered != flag)
            {
                // Wait for status changed or exit event
                if (Kernel32.WaitForSingleObjectEx(this._svcStopEvent, Kernel32.INFINITE, true) == Kernel32.WAIT_STATUS.WAIT_OBJECT_0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Register notification for the specified service state.
        /// </summary>
        private void RegisterSvcNotify(AdvApi32.SERVICE_NOTIFY_FLAGS flag)
        {
            // With no usable service handle nothing is registered, and the caller's wait then ends
            // only through the stop event.
            if (this._svcHandle == null || this._svcHandle.IsInvalid || this._svcHandle.IsClosed)
            {
                return;
            }

            // Marshal a fresh callback each time, the caller of callback might has already released it.
            Marshal.StructureToPtr(
                new AdvApi32.SERVICE_NOTIFY_2
                {
                    dwVersion = 2, pfnNotifyCallback = Marshal.GetFunctionPointerForDelegate(this._svcNotifyCallback),
                },
                this._svcNotifyBuffer,
                false);

            // The registration is one-shot, and a failure is only logged, so the following wait
            // lasts until the stop event is set.
            var result = AdvApi32.NotifyServiceStatusChange(this._svcHandle, flag, this._svcNotifyBuffer);
            if (result.Failed)
            {
                LogUtil.Logger.Warn($"WlanSvcMonitor: register status change for {flag} failed, error code: {result}");
            }
        }

        /// <summary>
        /// SCM queues this callback to the monitor thread, which runs it during its alertable wait.
        /// </summary>
        private void OnSvcStatusChanged(nint notifyParameter)
        {
            try
            {
                // Reads back the struct that SCM filled in the shared buffer.
                var notify = Marshal.PtrToStructure<AdvApi32.SERVICE_NOTIFY_2>(notifyParameter);
                // A non-zero status leaves the field at its reset value, so WaitForSvcState keeps
                // waiting.
                if (notify.dwNotificationStatus == 0u)
                {
                    this._svcLastTriggered = notify.dwNotificationTriggered;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WlanSvcMonitor: callback failed: {ex}");
            }
        }

        #endregion
    }
}
