/*
 * Hosts the core add-in that the service discovers through MEF. The constructor starts local
 * settings, custom events, the BLE advertisement state machine, the idle and WLAN monitors and
 * auto update, and runs four slower startup jobs in the background. Contract requests are logged
 * off-thread and passed to RequestDispatcher. Each host callback (session, power, scheduler, appx
 * deployment, WLAN) turns its trigger into calls on AdapterStateManager, BleAdsFsm, MetricsAgent,
 * WlanInfoMonitor or AutoUpdateHelper. Leaving modern standby does not resume directly; it goes
 * through a debounce timer whose callback runs the resume steps.
 */
using GarneVel.Addin;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract;
using GarneVel.CoreAddin.ContractHandlers.ConfigInfo;
using GarneVel.CoreAddin.ContractHandlers.OOBEContract;
using GarneVel.CoreAddin.ContractHandlers.RegContract;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.Vantage.Components;
using GarneVel.CoreAddin.ContractHandlers.WlanInfoContract;
using GarneVel.CoreAddin.CustomEvents;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;
using GarneVel.CoreAddin.CustomEvents.IdleEvent;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;
using GarneVel.CoreAddin.DeviceTags;
using GarneVel.CoreAddin.EventMonitor;
using GarneVel.CoreAddin.Metrics;
using GarneVel.CoreAddin.WebView2;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Vanara.PInvoke;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities.Addin;
using SleepStateTriggers = GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM.SleepStateTriggers;
using PowerStateTriggers = GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM.PowerStateTriggers;
using AdapterStateManager = GarneVel.CoreAddin.CustomEvents.AcAdapterEvent.AdapterStateManager;

namespace GarneVel.CoreAddin.Entry
{
    /// <summary>
    /// The MEF Export attribute is what lets the host find this class as an IAddin implementation.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry :AddinBase
    {
        /// <summary>
        /// Raised on logon or unlock, after the adapter check. It is static, so subscribers need no
        /// reference to the add-in instance.
        /// </summary>
        public static event EventHandler SessionLogonUnlockEvent;
        /// <summary>
        /// Keeps the BleDevicesManager singleton that is fetched during construction.
        /// </summary>
        private readonly BleDevicesManager _bleDevicesManager;
        /// <summary>
        /// This callback runs on a thread-pool timer thread once modern standby has stayed exited
        /// for the debounce period. It repeats the SystemResume work (resume trigger, adapter
        /// check) and also logs the framework version.
        /// </summary>
        private readonly ModernStandbyDebounceTimer _modernStandbyDebounceTimer = new (() =>
        {
            BleAdsFsm.Instance.Fire(SleepStateTriggers.Resume);
            AdapterStateManager.CheckAdapterChange();
            MetricsAgent.LogDotNetFrameworkVersion();
        });
        public AddinEntry()
        {
            // The local settings database is set up first, before any other startup step.
            AddinSettingContract.LocalSettings.LocalSettingsDb.Setup(null);     //initialize local settings SqLite3 db
            CustomEvents.CustomEvents.Instance.Start();
            OOBETimeCountAgent.StartCounting();
            LinkFileHelper.InitLinkFiles();
            // These four jobs run in parallel on a background task, so the constructor returns
            // without waiting for them. If any job throws, Parallel.Invoke raises an
            // AggregateException inside that task, which nothing here observes.
            Task.Run(() =>
            {
                Parallel.Invoke(WebAppValidator.ValidateAllFoldersForInstalledClients, MetricsAgent.LogUpdateComponents,WebView2UdfPreheat.CreateWebView2Udf,DeviceTagsExtension.UpdateDeviceTags);
            });
            _bleDevicesManager = BleDevicesManager.Instance;
            // Brings the BLE advertisement state machine in line with the current switch state at
            // startup, before any power or sleep trigger arrives.
            BleAdsFsm.Instance.HandleSwitchState();
            IdleMonitor.Subscribe();
            WlanInfoMonitor.Start();
            AutoUpdateHelper.Initialize();
        }

        public override string Name => "VantageCoreAddin";

        /// <summary>
        /// Logging runs as a separate task, so building the indented JSON does not delay dispatch.
        /// The request itself is handled synchronously on the caller's thread.
        /// </summary>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            Task.Run(() => Logger.Trace("Handle contract:" + req.ToIntentedJson()));
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// A null eventArgs logs an empty trigger and matches no case below.
        /// </summary>
        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            Logger.Info("OnSessionChange: Trigger: " + eventArgs?.Trigger);
            base.OnSessionChange(eventArgs);

            // Logoff and lock are treated like sleep by the adapter manager. Unlock and logon
            // re-check the adapter, notify subscribers, log the metric and activate auto update,
            // in that order.
            switch (eventArgs?.Trigger)
            {
                case SessionChangeTrigger.SessionLogoff:
                case SessionChangeTrigger.SessionLock:
                    AdapterStateManager.OnSleep();
                    break;
                case SessionChangeTrigger.SessionUnlock:
                case SessionChangeTrigger.SessionLogon:
                    // Check ac adapter
                    AdapterStateManager.CheckAdapterChange();
                    SessionLogonUnlockEvent?.Invoke(this,EventArgs.Empty);
                    MetricsAgent.LogDotNetFrameworkVersion();

                    Logger.Trace("AutoUpdate: Triggered by SessionLogon/SessionUnlock.");
                    AutoUpdateHelper.Activate();

                    break;
            }
        }

        /// <summary>
        /// Only AppxInstalled has any effect. It rebuilds the WebView2 UDF in the same way the
        /// startup preheat does.
        /// </summary>
        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            Logger.Info("OnAppxDeploymentEvent: User: " + eventArgs?.User + ", Pfn: " + eventArgs?.AppxPfn);
            switch (eventArgs?.Trigger)
            {
                case AppxDeploymentTrigger.AppxInstalled:
                    WebView2UdfPreheat.CreateWebView2Udf();
                    break;
            }
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            Logger.Info("OnSchedulerEvent: Trigger: " + eventArgs?.TaskName);
            // Task names are matched exactly and case-sensitively. Any other name is logged and
            // then ignored.
            switch (eventArgs?.TaskName)
            {
                case "VantageCoreAddinWeekScheduleTask":
                    UpdateScheduler.Trigger();
                    break;
                case "VantageCoreAddinDailyScheduleTask":
                    MetricsAgent.LogUpdateComponents();
                    break;
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            Logger.Info("OnPowerEvent: Trigger: " + eventArgs?.Trigger);
            switch (eventArgs?.Trigger)
            {
                case PowerTrigger.PowerSettingChange:
                    // The custom event fires before the power status is read. If
                    // GetSystemPowerStatus fails, or reports a status that is neither online nor
                    // offline, no FSM trigger fires, but the adapter manager is still notified.
                    EventHelper.FireCustomEvent(new Event {Name = "PowerStatusChangeEvent"});
                    if (Kernel32.GetSystemPowerStatus(out var status))
                        switch (status.ACLineStatus)
                        {
                            case Kernel32.AC_STATUS.AC_OFFLINE:
                                BleAdsFsm.Instance.Fire(PowerStateTriggers.Drain);
                                break;
                            case Kernel32.AC_STATUS.AC_ONLINE:
                                BleAdsFsm.Instance.Fire(PowerStateTriggers.Charge);
                                break;
                        }

                    AdapterStateManager.OnPowerStatusChange();
                    break;
                case PowerTrigger.SystemResume:
                    // eventArgs cannot be null here, because a null value would not have matched
                    // this case.
                    EventHelper.FireCustomEvent(new Event
                    {
                        Name = "SystemResumeEvent", EventArgs = eventArgs.ToJson()
                    });
                    // Check ac adapter
                    AdapterStateManager.CheckAdapterChange();
                    BleAdsFsm.Instance.Fire(SleepStateTriggers.Resume);
                    break;
                // Suspend and shutdown both notify the adapter manager first and then fire Sleep
                // on the state machine.
                case PowerTrigger.SystemSuspend:
                case PowerTrigger.Shutdown:
                    AdapterStateManager.OnSleep();
                    BleAdsFsm.Instance.Fire(SleepStateTriggers.Sleep);
                    break;
                // Leaving modern standby only arms the debounce timer. For example, with the
                // default of 2000 ms, a re-entry 500 ms later hits ModernStandbyEnter, which
                // cancels the timer, so a brief wake produces no resume.
                case PowerTrigger.ModernStandbyInactive:
                    _modernStandbyDebounceTimer.OnExitModernStandby();
                    break;
                case PowerTrigger.SwitchToLowBattery:
                    BleAdsFsm.Instance.Fire(PowerStateTriggers.LowPower);
                    break;
                case PowerTrigger.ModernStandbyEnter:
                    _modernStandbyDebounceTimer.OnEnterModernStandby();
                    AdapterStateManager.OnSleep();
                    BleAdsFsm.Instance.Fire(SleepStateTriggers.Sleep);
                    break;
            }
        }

        /// <summary>
        /// The connect or disconnect trigger is checked against the live wireless state. A
        /// disconnect while another 802.11 interface is still up leaves the monitor running.
        /// </summary>
        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            Logger.Info(string.Format("OnWlanEvent: Trigger: {0}", eventArgs?.Trigger));
            switch (eventArgs?.Trigger)
            {
                case WlanEventTrigger.WlanConnect:
                    if (IsWifiConnected())
                    {
                        WlanInfoMonitor.Start();
                        MetricsAgent.LogDotNetFrameworkVersion();
                    }
                    
                    break;
                case WlanEventTrigger.WlanDisconnect:
                    if (!IsWifiConnected())
                    {
                        WlanInfoMonitor.Stop();
                        MetricsAgent.LogDotNetFrameworkVersion();
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Stops the WLAN monitor that the constructor started.
        /// </summary>
        public override void OnExiting()
        {
            WlanInfoMonitor.Stop();
        }

        /// <summary>
        /// Returns true when any 802.11 interface is Up. If enumerating the interfaces throws, the
        /// exception is logged and the result is false.
        /// </summary>
        private static bool IsWifiConnected()
        {
            try
            {
                var nics = NetworkInterface.GetAllNetworkInterfaces().Where(ni =>
                    ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                return nics.Any(ni => ni.OperationalStatus == OperationalStatus.Up);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            return false;
        }
    }
}
