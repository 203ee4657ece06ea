/*
 * Add-in entry point that the host loads through MEF and calls for every request and system event.
 * Requests go unchanged to RequestDispatcher. Each event goes first to the matching
 * EventDispatcher method. Some events then get extra work here: app uninstall and install, certain
 * registry values on x64, and session unlock or machine unfreeze. The unlock path re-initializes
 * several singleton agents, fetched through GetInstance, in a fixed order. DisposeSmartWireless is
 * static so that EventDispatcher can run the same cleanup for a custom unload event.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System;
using System.ComponentModel.Composition;

using SmartDisplayAddin.ContractHandlers;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System.IO;
using Microsoft.Win32;
using SmartWirelessAddin.ContractHandlers;
using SmartDisplayAddin.AddinStatusMgrHandlers;

namespace SmartDisplayAddin.Entry
{
    /// <summary>
    /// The Export attribute lets MEF composition discover this class as an IAddin implementation;
    /// without it the host would not load the add-in.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        static AddinEntry()
        {
        }

        public override void OnExiting()
        {
            // The base shutdown runs before the exit is logged.
            base.OnExiting();
            LogUtil.Logger.Info("OnExiting");
        }

        /// <summary>
        /// This is the same literal that OnRegistryChange passes to AddinEnvironment.Setup, so a
        /// rename must change both places.
        /// </summary>
        public override string Name => "SmartDisplayAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // Every request, along with its progress callback, is handed to the dispatcher; the
            // response it returns is passed back as is.
            return Dispatcher.RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // The dispatcher's handler is empty, so only the trigger checks below do any work. On
            // uninstall, the responder's Uninstall runs before the wireless registry and file data
            // are deleted. On install, the game tool is started.
            Dispatcher.EventDispatcher.OnAppxDeploymentEvent(eventArgs);
            if (eventArgs.Trigger == AppxDeploymentTrigger.UnInstall)
            {
                LogUtil.Logger.Info("uninstall, reset pc settings.");
                SmartDispalyResponder.Uninstall();
                DisposeSmartWireless();
            }

            if (eventArgs.Trigger == AppxDeploymentTrigger.Install)
            {
                SmartWirelessAgent.GetInstance().StartSEGameTool();
            }
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnRegistryChange(eventArgs);
            // On any other process architecture the registry change reaches only the dispatcher,
            // whose handler is empty, so nothing else happens.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64)
            {
                if (eventArgs.ValueName.Equals("AIChipStatusState"))
                {
                    LogUtil.Logger.Info("AIChipStatusState:==" + eventArgs.NewValue.ToString());
                    // Only the exact value "1" requests keep-alive; any other value is just
                    // logged.
                    if (eventArgs.NewValue == "1")
                    {
                            // The environment is set up for this add-in name before keep-alive is
                            // requested. The returned flag is only logged and does not change what
                            // happens next.
                            Evritra.VantageService.Utilities.Addin.AddinEnvironment.Setup("SmartDisplayAddin");
                            bool keepAliveFlag = Evritra.VantageService.Utilities.Addin.AddinEnvironment.RequestKeepAlive();
                            LogUtil.Logger.Info("RequestKeepAlive " + keepAliveFlag.ToString());
                    }
                }else if(eventArgs.ValueName.Equals("ITS_CurrentSetting")|| eventArgs.ValueName.Equals("CurrentSetting") || eventArgs.ValueName.Equals("ITS_SE_VantageSetting"))
                {
                    LogUtil.Logger.Info("ITS_CurrentSetting or CurrentSetting :==" + eventArgs.NewValue.ToString());
                    // Any of the three value names passes 0 to ITSModeChanged. EventDispatcher
                    // passes 1 for the custom PowerStatusChangeEvent, so the argument tells the
                    // two sources apart.
                    SmartOCAgent.GetInstance().ITSModeChanged(0);
                }
            }
        }

        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnProcMonEvent(eventArgs);
        }

        public override void OnCustomEvents(Event e)
        {
            Dispatcher.EventDispatcher.OnCustomEvents(e);
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnDeviceChange(eventArgs);
        }

        public override void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnNetworkChange(eventArgs);
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnPowerEvent(eventArgs);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnSchedulerEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info($"OnSessionChange {eventArgs.Trigger}");
            // Only unlock and unfreeze run this block; other triggers are only logged and
            // forwarded. Wireless status is initialized before the recovery check reads the repair
            // state. TurnOnGPUOC is called after AddinStatusMgr.Init.
            if (eventArgs.Trigger == SessionChangeTrigger.SessionUnlock || eventArgs.Trigger == SessionChangeTrigger.MachineUnfrozen)
            {
                LogUtil.Logger.Info("SessionLogon do wlan recovery.");
                SmartWirelessAgent.GetInstance().InitStatus();

                DoRecoveryWork();
                DoGpuOCRecoveryWork();
                DoSRRecoveryWork();

                SECameraAgent.GetInstance().GetCameraAbility();
                SmartWirelessAgent.GetInstance().StartSEGameTool();
                AddinStatusMgr.Instance.Init();

                LogUtil.Logger.Info("SessionLogon before call TurnOnGPUOC.");
                SmartOCAgent.GetInstance().TurnOnGPUOC();
                LogUtil.Logger.Info("SessionLogon after call TurnOnGPUOC.");

            }
            // Forwarding happens after the recovery steps and for every trigger, including unlock
            // and unfreeze.
            Dispatcher.EventDispatcher.OnSessionChange(eventArgs);
        }
        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            Dispatcher.EventDispatcher.OnWlanEvent(eventArgs);
        }

        /// <summary>
        /// GetRepairStatus fills state and times through ref. Only state 1 calls UnlockRecovery.
        /// Any other value, including the initial 0 if the call leaves it unchanged, only logs.
        /// </summary>
        private void DoRecoveryWork()
        {
            int state = 0; // 0 reset, 1 working
            int times = 0;
            SmartWirelessAgent.GetInstance().GetRepairStatus(ref  state,ref  times);
                if (state == 1)
                {
                SmartWirelessAgent.GetInstance().UnlockRecovery();
                LogUtil.Logger.Info(String.Format("do wlan recovery. state = {0}", state));
                }
            else
            {
                LogUtil.Logger.Info(String.Format("not recovery. state = {0}", state));
            }
        }

        /// <summary>
        /// The ability value only selects the log message: 1 or 2 logs the recovery message, any
        /// other value logs the no-recovery message. No other action is taken.
        /// </summary>
        private void DoGpuOCRecoveryWork()
        {
            int ability = 0;
             LogUtil.Logger.Info("[GpuOC][DoGpuOCRecoveryWork] begin");
            ability = SmartOCAgent.GetInstance().GetAbility();
            if (ability == 1 || ability == 2)
            {
                LogUtil.Logger.Info(String.Format("[GpuOC][DoGpuOCRecoveryWork] do gpuoc recovery. ability = {0}", ability));
            }
            else
            {
                LogUtil.Logger.Info(String.Format("[GpuOC][DoGpuOCRecoveryWork] gpuoc not recovery. ability = {0}", ability));
            }
        }

        /// <summary>
        /// The super-resolution ability is checked the same way as the GPU one: 1 or 2 picks the
        /// recovery message, anything else the other message. Only logging follows.
        /// </summary>
        private void DoSRRecoveryWork()
        {
            int ability = 0;
            ability = SmartSuperResolutionAgent.GetInstance().GetAbility();
            if (ability == 1 || ability == 2)
            {
                LogUtil.Logger.Info(String.Format("do SR recovery. ability = {0}", ability));
            }
            else
            {
                LogUtil.Logger.Info(String.Format("SR not recovery. ability = {0}", ability));
            }
        }
        /// <summary>
        /// The registry deletion and the directory deletion sit in separate try blocks, so a
        /// failure in the first still lets the second run. Registry.DeleteSubKey throws if the key
        /// is missing or still has subkeys; that exception is caught and logged.
        /// </summary>
        public static void DisposeSmartWireless()
        {
            LogUtil.Logger.Info("uninstall delete back path.");
            try
            {
                
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\SmartWirelessAddin\SmartWireless");
                
                LogUtil.Logger.Info("uninstall delete status data.");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Delete error "+e.Message);
            }

            // The base is the machine-wide application data folder, and the add-in's fixed
            // relative path is appended to it.
            string addindatapath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            addindatapath = addindatapath + @"\Evritra\Vantage\AddinData\SmartWirelessAddin";
            try
            {
                if (System.IO.Directory.Exists(addindatapath) == true)
                {
                    // The Exists check avoids an exception when the folder is already gone.
                    // Passing true deletes all files and subfolders with it.
                    System.IO.Directory.Delete(addindatapath, true);
                }
            }
            catch (Exception e1)
            {
                LogUtil.Logger.Error("Delete error " + e1.Message);

            }

        }
        
    }
}
