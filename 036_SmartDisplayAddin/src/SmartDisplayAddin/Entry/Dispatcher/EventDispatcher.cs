/*
 * Static routing target for events that AddinEntry receives. Only custom events and
 * process-monitor events do anything here. Custom events are matched by name to a
 * SmartWirelessAgent or SmartOCAgent handler, or to the uninstall cleanup. Process arrival and
 * removal are treated as a network card appearing or disappearing: a NetCardStatusChange event is
 * fired and the wireless agent's card flag is updated. The remaining handlers are empty, so for
 * those events AddinEntry's own code is the only handling.
 */
using GarneVel.Addin;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using SmartDisplayAddin.ContractHandlers;
using SmartWirelessAddin.ContractHandlers;
using System;

namespace SmartDisplayAddin.Entry.Dispatcher
{
    public static class EventDispatcher
    {
        /// <summary>
        /// Names are compared with ==, which is exact and case-sensitive. The first match in the
        /// chain wins. An unmatched name is only logged.
        /// </summary>
        public static void OnCustomEvents(Event @event)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("Receive CustomEvent, Name: " + @event.Name + ", EventArgs: " + @event.EventArgs);
            
            if (@event.Name == "SmartDisplayAddin_MessagingNotification")
            {
                SmartWirelessAgent.GetInstance().MessagingNotificationEventHandle(@event);
            }
            else if (@event.Name == "PowerStatusChangeEvent")
            {
                // This passes 1 to ITSModeChanged, whereas AddinEntry passes 0 for the ITS
                // registry values.
                SmartOCAgent.GetInstance().ITSModeChanged(1);
            }
            else if (@event.Name == "UnloadBaiyingEvent")
            {
                // These are the same two cleanup steps that AddinEntry runs on app uninstall: the
                // responder's Uninstall, then deletion of the wireless registry key and data
                // folder.
                SmartDispalyResponder.Uninstall();
                AddinEntry.DisposeSmartWireless();
            }else if(@event.Name == "Evritra.SmartScenarioL1L2ChangeEvent")
            {
                SmartWirelessAgent.GetInstance().SmartScenarioL1L2ChangeEventHandler(@event);
            }
            else if (@event.Name == "Evritra.SmartScenarioAutoManualModeChangeEvent")
            {
                SmartWirelessAgent.GetInstance().SmartScenarioAutoManualModeChangeEventHandler(@event);
            }
        }

        /// <summary>
        /// Does nothing; AddinEntry performs the install and uninstall work itself after this call.
        /// </summary>
        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Does nothing; the registry values that matter are handled in AddinEntry after this call.
        /// </summary>
        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
        }

        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            LogUtil.Logger.Info("Event: OnProcMonEvent");

            // The custom event is fired before the agent's card status is set. Arrival sends
            // EventArgs "1" and sets true; removal sends "0" and sets false.
            if (eventArgs.Trigger == ProcMonitorTrigger.Arrival)
            {
                LogUtil.Logger.Info("Event: netcard arrival!");

                Event netCardStatusChangeEvent = new Event
                {
                    Name = "NetCardStatusChange",
                    EventArgs = "1"
                };
                LogUtil.Logger.Info("netCardStatusChangeEvent: Name = " + netCardStatusChangeEvent.Name + ", EventArgs = " + netCardStatusChangeEvent.EventArgs);
                EventHelper.FireCustomEvent(netCardStatusChangeEvent);

                SmartWirelessAgent.GetInstance().SetNetCardStatus(true);
            }

            else if (eventArgs.Trigger == ProcMonitorTrigger.Removal)
            {
                LogUtil.Logger.Info("Event: netcard removal!");

                Event netCardStatusChangeEvent = new Event
                {
                    Name = "NetCardStatusChange",
                    EventArgs = "0"
                };
                LogUtil.Logger.Info("netCardStatusChangeEvent: Name = " + netCardStatusChangeEvent.Name + ", EventArgs = " + netCardStatusChangeEvent.EventArgs);
                EventHelper.FireCustomEvent(netCardStatusChangeEvent);

                SmartWirelessAgent.GetInstance().SetNetCardStatus(false);
            }
            else
            {
                // For any other trigger no event is fired and the card status is left unchanged.
                LogUtil.Logger.Info("Error: Unknow Behaviour!");
            }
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
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
        }
    }
}
