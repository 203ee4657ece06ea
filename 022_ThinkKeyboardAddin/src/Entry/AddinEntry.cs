/*
 * Plugin entry point that the host discovers through MEF and calls for requests and system events.
 * It keeps no state of its own. Requests go to RequestDispatcher.HandleRequest. Every event
 * override passes its argument unchanged to the EventDispatcher method of the same name, so what
 * happens for each event is decided there.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ThinkKeyboardAddin.Entry.Dispatcher;
using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace ThinkKeyboardAddin.Entry
{
    /// <summary>
    /// Exporting as IAddin is what lets a MEF composition container find and create this class;
    /// without the attribute the host would not load it.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        static AddinEntry()
        {
        }

        /// <summary>
        /// Addin name
        /// </summary>
        public override string Name
        {
            get
            {
                // This is a fixed literal, not derived from the assembly name, so renaming the
                // assembly leaves it unchanged.
                return "ThinkKeyboardAddin";
            }
        }

        /// <summary>
        /// Override the base class method
        /// </summary>
        /// <param name="req"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // The progress callback is passed through untouched, so any intermediate responses
            // come from the dispatcher, and the dispatcher's return value is the final response.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            EventDispatcher.OnAppxDeploymentEvent(eventArgs);
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            EventDispatcher.OnRegistryChange(eventArgs);
        }

        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            EventDispatcher.OnProcMonEvent(eventArgs);
        }

        public override void OnCustomEvents(Evritra.VantageService.Utilities.EventHub.EventArgs.Event e)
        {
            EventDispatcher.OnCustomEvents(e);
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            EventDispatcher.OnDeviceChange(eventArgs);
        }

        public override void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            EventDispatcher.OnNetworkChange(eventArgs);
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            EventDispatcher.OnPowerEvent(eventArgs);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            EventDispatcher.OnSchedulerEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            EventDispatcher.OnSessionChange(eventArgs);
        }

        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            EventDispatcher.OnWlanEvent(eventArgs);
        }
    }
}
