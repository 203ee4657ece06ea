/*
 * Reacts to host events on behalf of ScenarioAgent. Uninstall, power-status and logon events call
 * into the agent, and registry changes are filtered and then saved through SaveOtherAddinSetting.
 * While DispatcherSetting._isDispatching is set, registry changes are dropped whole. The process,
 * device, network, power, scheduler and WLAN handlers have empty bodies.
 */
using System;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

using System.Xml.Serialization;
using SmartScenarioAddin;
using SmartScenarioAddin.ContractHandlers;
using SmartScenarioAddin.Tool;

namespace SmartScenarioAddin.Entry.Dispatcher
{
    public static class EventDispatcher
    {
        public static void OnCustomEvents(Event e)
        {
            // Event names are compared exactly, and every custom event is logged afterwards,
            // matched or not.
            if (e.Name == "UnloadBaiyingEvent")
            {
                ScenarioAgent.Instance.Uninstall();
            }
            else if (e.Name == "PowerStatusChangeEvent")
            {
                ScenarioAgent.Instance.TriggerPowerChangeEvent();
            }
            Logger.Info("Custom Event: " + e.Name);
        }
        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // Only the UNINSTALL trigger acts; other deployment triggers are ignored.
            if (eventArgs.Trigger == Evritra.VantageService.Utilities.EventHub.EventArgs.AppxDeploymentTrigger.UNINSTALL)
            {
                Logger.Info("Event: Uninstall");
                ScenarioAgent.Instance.Uninstall();
            }
        }

        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            Logger.Info("Event: RegistryChange: " + eventArgs.ValueName);
            Logger.Info("OldValue: " + eventArgs.OldValue + ", NewValue: " + eventArgs.NewValue);

            // The check runs after logging but before any filtering, so no value name is saved
            // while dispatching.
            if (DispatcherSetting._isDispatching)
            {
                Logger.Info("In Dispatch, Do not SaveOtherAddinSetting");
                return;
            }
            if (eventArgs.ValueName == "SuperResolutionStatus")
            {
                // The bucket is saved, not the raw value, and only when the bucket changes: "0" to
                // "3" saves nothing, and "2" to "0" saves "2".
                if (FeatureLogic.SRMapping(eventArgs.OldValue) != FeatureLogic.SRMapping(eventArgs.NewValue))
                {
                    ScenarioAgent.Instance.SaveOtherAddinSetting(eventArgs.KeyPath, eventArgs.ValueName, FeatureLogic.SRMapping(eventArgs.NewValue));
                }
            }
            else if (eventArgs.ValueName == "user_current_scenery")
            {
                // Saved only when FeatureLogic.IsXrite reports colour manager type 1, which makes
                // an RPC call on each such change.
                if (FeatureLogic.IsXrite())
                {
                    ScenarioAgent.Instance.SaveOtherAddinSetting(eventArgs.KeyPath, eventArgs.ValueName, eventArgs.NewValue);
                }
            }
            else
            {
                // Any other value name is saved with its raw new value.
                ScenarioAgent.Instance.SaveOtherAddinSetting(eventArgs.KeyPath, eventArgs.ValueName, eventArgs.NewValue);
            }

        }

        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
        }

        public static void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
        }

        public static void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
        }

        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
        }

        public static void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }

        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            // Only LOGON acts; other session triggers are ignored.
            if (eventArgs.Trigger == Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.LOGON)
            {
                Logger.Info("Event: SessionLogon");
                ScenarioAgent.Instance.AfterSessionLogon();
            }
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
        }
    }
}
