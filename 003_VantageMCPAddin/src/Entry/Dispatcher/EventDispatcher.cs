/*
 * Receives every event the add-in entry forwards. Each handler returns immediately, so events are
 * accepted and deliberately ignored. To react to an event, put the logic in the matching method
 * here; AddinEntry needs no change.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace VantageMCPAddin.Entry.Dispatcher
{
    /// <summary>
    /// Static class with one method per event override in AddinEntry.
    /// </summary>
    public static class EventDispatcher
    {
        /// <summary>
        /// Custom events are ignored, as are all the event types below.
        /// </summary>
        public static void OnCustomEvents(Event @event)
        {
            return;
        }

        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            return;
        }

        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            return;
        }

        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            return;
        }

        public static void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            return;
        }

        public static void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            return;
        }

        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
            return;
        }

        public static void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            return;
        }

        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            return;
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
            // WLAN events are ignored like the rest.
            return;
        }
    }
}
