/*
 * Receives host events forwarded by AddinEntry. Every handler is empty except session change. On
 * logon or unlock, that handler runs the add-in upgrade step and then the capability check that
 * starts the monitor.
 */
using System;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace ThinkSpectrumAddin.Entry.Dispatcher
{
    public static class EventDispatcher
    {
        public static void OnCustomEvents(Event @event)
        {
        }

        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
        }

        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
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
            try
            {
                // Other session triggers, such as lock or logoff, are ignored.
                if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon || eventArgs.Trigger == SessionChangeTrigger.SessionUnlocked)
                {
                    // The upgrade step runs before the capability check. If it throws, the catch
                    // below skips the check for this event.
                    SpectrumCommon.AddinUpgradeHandler.Handle();
                    ThinkSpectrumAddin.ContractHandlers.DisplaySettingsAgent spectrumMonitor = new ThinkSpectrumAddin.ContractHandlers.DisplaySettingsAgent();
                    spectrumMonitor.CheckCapabilityAndStartMonitor();
                }
            }
            catch (Exception)
            {
            }
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
        }
    }
}
