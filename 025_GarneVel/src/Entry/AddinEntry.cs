using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.SystemUpdateAddin;

namespace GarneVel.SystemUpdateAddin.Entry
{
    /// <summary>
    /// The system-update addin as the host loads it: requests go to RequestDispatcher, and the events the responder
    /// handles (schedule tasks, the group-policy registry keys, user logon, dock arrival) are handed on to it.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public AddinEntry()
        {
            RequestResponder.GetInstance().OnLaunchSystemUpdateAddinEvent();
        }

        public override string Name => "EvritraSystemUpdateAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            RequestResponder.GetInstance().OnScheduleEvent(eventArgs);
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            RequestResponder.GetInstance().OnRegistryChangeEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs?.Trigger == SessionChangeTrigger.SessionLogon)
            {
                RequestResponder.GetInstance().OnUserLoginEvent();
            }
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            RequestResponder.GetInstance().OnDeviceChangeEventForDockConnection(eventArgs);
        }
    }
}
