using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using RenveVel.PayloadTypes;

namespace RenveVel.Entry
{
    /// <summary>
    /// The Wi-Fi security addin: requests go to the dispatcher; toast clicks, WLAN connection changes, resume, logon and
    /// unlock go to the Wi-Fi security agent.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "RenveVel";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnCustomEvents(Event e)
        {
            if (e.Name == Name + "_MessagingNotification")
            {
                WiFiSecurityAgent.Instance.HandleNotificationEvent(NotificationAction.FromJson(e.EventArgs));
            }
        }

        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            if (eventArgs.Trigger == WlanEventTrigger.Connected)
            {
                WiFiSecurityAgent.Instance.OnWlanMsmConnected();
            }
            else if (eventArgs.Trigger == WlanEventTrigger.Disconnected)
            {
                WiFiSecurityAgent.Instance.OnWlanMsmDisconnected();
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            if (eventArgs.Trigger == PowerTrigger.SystemResume)
            {
                WiFiSecurityAgent.Instance.OnPowerResumeAutomaticEvent();
            }
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
            {
                WiFiSecurityAgent.Instance.OnSystemEventUserLogin();
                WiFiSecurityAgent.Instance.PopupPromoteToastIfNecessary();
            }
            else if (eventArgs.Trigger == SessionChangeTrigger.SessionUnlock)
            {
                WiFiSecurityAgent.Instance.OnSystemEventSessionUnlock();
            }
        }

        public override void OnExiting()
        {
            WiFiSecurityAgent.Instance.UnloadPlugin();
            base.OnExiting();
        }
    }
}
