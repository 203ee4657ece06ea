/*
 * Raises System.Win32AppDeploymentEvent whenever anything changes under the Uninstall registry
 * keys. The constructor opens the machine key in both the 32-bit and 64-bit views, plus the key in
 * each subkey of HKEY_USERS, and collects the handles. A background thread started by Start
 * re-arms asynchronous change notifications on all the handles, waits for either a change or the
 * stop signal, and fires one event per change wake-up. Stop only sets the signal; the loop ends at
 * its next check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;
using static Vanara.PInvoke.AdvApi32;

namespace GarneVel.CoreAddin.CustomEvents
{
    public class Win32AppDeployEventSource : ICustomEventSource
    {
        private static readonly Lazy<Win32AppDeployEventSource> InstanceLazy =
            new Lazy<Win32AppDeployEventSource>(() => new Win32AppDeployEventSource());

        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static Win32AppDeployEventSource Instance => InstanceLazy.Value;

        /// <summary>
        /// Created but not started in the constructor. Thread.Start throws if called a second time,
        /// so Start can run the monitor only once per process.
        /// </summary>
        private readonly Thread _monitoringThread;

        private readonly List<SafeRegistryHandle> _watchingKeys = new List<SafeRegistryHandle>();

        /// <summary>
        /// Manual reset, so once Stop sets it, the signal stays set and every later check of the
        /// loop condition sees it.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        private Win32AppDeployEventSource()
        {
            try
            {
                _monitoringThread = new Thread(WatchWin32Deploy) { Name = "WatchWin32Deployment", IsBackground = true };
                // Two views of the same machine path are opened, so keys written by 32-bit and
                // 64-bit installers are both watched.
                const REGSAM samDesired = REGSAM.KEY_WOW64_32KEY | REGSAM.KEY_READ | REGSAM.KEY_NOTIFY;
                const REGSAM samDesired1 = REGSAM.KEY_WOW64_64KEY | REGSAM.KEY_READ | REGSAM.KEY_NOTIFY;

                // If a key fails to open, that key is simply left out of the watch list.
                if (RegOpenKeyEx(HKEY.HKEY_LOCAL_MACHINE, UninstallKeyPath, RegOpenOptions.REG_OPTION_NON_VOLATILE, samDesired, out var handle) == Win32Error.ERROR_SUCCESS)
                {
                    _watchingKeys.Add(handle);
                }
                if (RegOpenKeyEx(HKEY.HKEY_LOCAL_MACHINE, UninstallKeyPath, RegOpenOptions.REG_OPTION_NON_VOLATILE, samDesired1, out handle) == Win32Error.ERROR_SUCCESS)
                {
                    _watchingKeys.Add(handle);
                }

                // The set of user hives is fixed here. Subkeys without an Uninstall path fail to
                // open and are skipped, and hives loaded later are not watched.
                using (var usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                {
                    var subKeyNames = usersKey.GetSubKeyNames();
                    foreach (var userSubKeyName in subKeyNames)
                    {
                        if (RegOpenKeyEx(HKEY.HKEY_USERS, userSubKeyName + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall", RegOpenOptions.REG_OPTION_NON_VOLATILE, samDesired1, out handle) == Win32Error.ERROR_SUCCESS)
                        {
                            _watchingKeys.Add(handle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public void Start()
        {
            _monitoringThread?.Start();
        }

        public void Stop()
        {
            _stopEvent.Set();
        }

        private void WatchWin32Deploy()
        {
            const RegNotifyChangeFilter filter = RegNotifyChangeFilter.REG_NOTIFY_CHANGE_NAME
                                                 | RegNotifyChangeFilter.REG_NOTIFY_CHANGE_LAST_SET;
            using (var eventHandle = new AutoResetEvent(false))
            {
                var waitHandles = new WaitHandle[] { eventHandle, _stopEvent };
                // WaitOne(0) checks the stop signal without blocking.
                while (!_stopEvent.WaitOne(0, true))
                {
                    foreach (var handle in _watchingKeys)
                    {
                        // Each registration fires once, so all keys are re-armed on every pass.
                        // The subtree flag covers each program's own subkey, and all keys signal
                        // the same event, so a change anywhere wakes the loop.
                        RegNotifyChangeKeyValue((HKEY)handle, true, filter, (HEVENT)eventHandle, true);
                    }

                    // Index 0 is a registry change. Index 1 is the stop signal, which the loop
                    // condition then picks up. Several changes before the wait returns fire a
                    // single event.
                    if (WaitHandle.WaitAny(waitHandles) == 0)
                    {
                        EventHelper.FireCustomEvent(new Event
                        {
                            Name = "System.Win32AppDeploymentEvent"
                        });
                    }
                }

                // Keeps the event object reachable until the loop ends, because the registry
                // signals its handle natively.
                GC.KeepAlive(eventHandle);
            }
        }
    }
}
