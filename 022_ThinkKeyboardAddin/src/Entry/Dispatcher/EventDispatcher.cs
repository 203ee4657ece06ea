using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace ThinkKeyboardAddin.Entry.Dispatcher
{
    /// <summary>
    /// EventDispatcher handles all events registered in this addin.
    /// The events will be invoked from EventHub
    /// </summary>
    public static class EventDispatcher
    {
        /// <summary>
        /// Handle custom events
        /// </summary>
        /// <param name="event">Event object</param>
        public static void OnCustomEvents(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
        }

        /// <summary>
        /// Handle appx deployment events
        /// </summary>
        /// <param name="eventArgs">Appx deployment details</param>
        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // No one. Ignore AppX Deployment events.
        }

        /// <summary>
        /// Handle registry change events
        /// </summary>
        /// <param name="eventArgs">Included detailed registry changes</param>
        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            // No one. Ignore Registry Change events.
        }

        /// <summary>
        /// Handle process change events
        /// </summary>
        /// <param name="eventArgs">Process detailed informations</param>
        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            // No one. Ignore Process Monitor events.
        }

        /// <summary>
        /// Handle device change events
        /// </summary>
        /// <param name="eventArgs">Included detailed device plug/unplug informations</param>
        public static void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Handle network change events
        /// </summary>
        /// <param name="eventArgs">Included network change informations</param>
        public static void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            // No one. Ignore Network Change events.
        }

        /// <summary>
        /// Handle power events
        /// </summary>
        /// <param name="eventArgs">Included detailed power on/off informations</param>
        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
            // No one. Ignore Power events.
        }

        /// <summary>
        /// Handle scheduler events
        /// </summary>
        /// <param name="eventArgs">Included information about the scheduler event</param>
        public static void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Like every handler in this class, this does nothing. Device plug and unplug are not
        /// handled either, so a keyboard attached after start-up is found only when
        /// HidKeyboardMachine is read again, which rescans. Behaviour added here runs on the host's
        /// event calls through AddinEntry.
        /// </summary>
        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {

        }

        /// <summary>
        /// WLAN events reach this handler but are not acted on. Adding work here affects every WLAN
        /// event the host forwards.
        /// </summary>
        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {

        }
    }
}
