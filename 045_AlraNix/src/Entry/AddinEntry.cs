/*
 * Exposes the add-in to its MEF host as an IAddin named "AlraNix" and keeps no logic or state of
 * its own. Host requests go to RequestDispatcher.HandleRequest together with the progress
 * callback. Each system event callback (appx deployment, registry, process monitor, custom,
 * device, network, power, scheduler, session, WLAN and undelayed session change) is passed
 * unchanged to the matching EventDispatcher method.
 */
using System.ComponentModel.Composition;
using AlraNix.Entry.Dispatcher;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using System;

namespace AlraNix.Entry
{
    /// <summary>
    /// Exported under the IAddin contract type so that a MEF container importing that type can
    /// compose this class.
    /// </summary>
    [Export(typeof(GarneVel.Addin.IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "AlraNix";

        /// <summary>
        /// Returns whatever Response the dispatcher builds; progressCallback is passed on
        /// untouched, so any intermediate progress reports come from the dispatcher side.
        /// </summary>
        public override Response HandleRequest(Request req, System.Action<Response> progressCallback)
        {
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

        public override void OnCustomEvents(Event e)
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

        /// <summary>
        /// Forwards to EventDispatcher.OnUnDelayedSessionChange, which keeps this path apart from
        /// the ordinary OnSessionChange one even though both take SessionChangeEventArgs.
        /// </summary>
        public override void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs)
        {
            EventDispatcher.OnUnDelayedSessionChange(eventArgs);
        }
    }
}
