/*
 * MEF-exported entry point that the host loads as an IAddin. It routes contract requests to
 * RequestDispatcher and reacts to host events. An appx uninstall and the UnloadBaiyingEvent custom
 * event both run the same restore sequence across the camera, Dolby, clean sound, app scenario,
 * battery toast and support schedule singletons. Logon clears leftover registry keys and obtains
 * the feature singletons. Scheduler events pop toasts or run the health report, and an exit of a
 * process from the matched package family sets the Dolby and clean sound connection flags to true.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Cryptography;
using GarneVel.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using MultimediaAddin.ContractHandlers.AppScenario;
using MultimediaAddin.ContractHandlers.Camera;
using MultimediaAddin.ContractHandlers.Dolby;
using MultimediaAddin.ContractHandlers;
using MultimediaAddin.ContractHandlers.Battery;
using MultimediaAddin.ContractHandlers.Support;
using MultimediaAddin.ContractHandlers.CleanSound;

namespace MultimediaAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "MultimediaAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // Every request, whatever its contract, passes through the three LocalTestForDebug
            // hooks before dispatch.
            BatteryToast.Instance().LocalTestForDebug(req);
            BatteryToastEx.Instance().LocalTestForDebug(req);
            SupportSchedule.Instance().LocalTestForDebug(req);

            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // Only the uninstall trigger acts; other deployment triggers and a null argument are
            // ignored. The null-conditional calls skip any singleton whose accessor returns null.
            if (eventArgs != null && eventArgs.Trigger == AppxDeploymentTrigger.Uninstall)
            {
                LogUtil.Logger.Info("OnAppxDeploymentEvent: uninstall");

                CameraAccess.Instannce?.RestoreDefaultAsync(string.Empty);
                DolbyAccess.GetInstance()?.AppUninstall();
                CleanSoundAccess.Instance?.AppUninstall();
                AppScenarioAgent.GetInstance()?.RestoreStatus(0);
                BatteryToast.Instance()?.Restore();
                BatteryToastEx.Instance()?.Restore();
                SupportSchedule.Instance()?.Restore();
            }
        }

        public override void OnExiting()
        {
            // Passes 1 to RestoreStatus, unlike the 0 used on uninstall and on UnloadBaiyingEvent.
            AppScenarioAgent.GetInstance()?.RestoreStatus(1);
            LogUtil.Logger.Info("OnExiting");
        }

        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
            try
            {
                // Acts only on an Exit of a process in that exact package family (case-sensitive
                // compare) whose path doesn't contain RuntimeBroker. A null ProcessFullPath throws
                // and lands in the catch below.
                if (eventArgs != null && eventArgs.Trigger == ProcMonitorTrigger.Exit && !eventArgs.ProcessFullPath.Contains(@"RuntimeBroker") && eventArgs.AppxPfn == @"E046963F.EvritraCompanion_k1h2ywk1493x8")
                {
                    LogUtil.Logger.Info("Vantage exit. Ready to cancel callback");
                    DolbyAccess.GetInstance().SetDolbyConnectionFlag(true);
                    CleanSoundAccess.Instance.SetCleanSoundConnectionFlag(true);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("OnProcMonEvent exception! Msg = " + ex.Message);
            }
        }

        public override void OnCustomEvents(Event e)
        {
            LogUtil.Logger.Info("OnCustomEvents trigger: " + e?.ToIntentedJson());
            // The literal comes first so a null event compares false instead of throwing.
            if ("UnloadBaiyingEvent" == e?.Name)
            {
                LogUtil.Logger.Info(e.ToIntentedJson());
                LogUtil.Logger.Info("UnloadBaiyingEvent");
                CameraAccess.Instannce?.RestoreDefaultAsync(string.Empty);
                DolbyAccess.GetInstance()?.AppUninstall();
                CleanSoundAccess.Instance?.AppUninstall();
                AppScenarioAgent.GetInstance()?.RestoreStatus(0);
                BatteryToast.Instance()?.Restore();
                BatteryToastEx.Instance()?.Restore();
                SupportSchedule.Instance()?.Restore();
            }
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            LogUtil.Logger.Info("OnSchedulerEvent trigger: " + eventArgs?.ToIntentedJson());
            // Task names are compared exactly, and unknown names or a null argument do nothing.
            if(eventArgs?.TaskName == @"EvritraBatteryPartSalesMonthlyToast")
            {
                BatteryToast.Instance()?.PopToast();
            }
            else if (eventArgs?.TaskName == @"EvritraBatteryPartSalesMonthlyToastEx")
            {
                BatteryToastEx.Instance()?.PopToast();
            }
            else if (eventArgs?.TaskName == @"EvritraSupportHealthReportSchedule")
            {
                SupportSchedule.Instance()?.RunHealthReportSchedule();
            }
        }


        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info("OnSessionChange trigger: " + eventArgs?.ToIntentedJson());
            if (eventArgs != null && eventArgs.Trigger == SessionChangeTrigger.Logon)
            {
                // Registry cleanup runs before the singletons are fetched. An exception from
                // DeletedPluginsRegKey, which has no catch, stops the rest of this logon handling.
                CommonRequest.DeletedPluginsRegKey();
                CommonRequest.RemoveFeatureRegKey();
                // The return values are discarded, so these calls matter only for what obtaining
                // each instance does.
                DolbyAccess.GetInstance();
                CleanSoundAccess.GetInstance();
                AppScenarioAgent.GetInstance();
                BatteryToast.Instance().UpdateSchedule();
                BatteryToastEx.Instance().UpdateSchedule();
            }
        }
    }
}
