using System;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using SmartPanelAddin.ContractHandlers;
using SmartPanelAddin.Entry.Dispatcher;

namespace SmartPanelAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "SmartPanelAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Unloading the client resets the panel and turns attention off; a power change is told to the attention plugin.
        /// </summary>
        public override void OnCustomEvents(Event e)
        {
            if (e.Name == "UnloadBaiyingEvent")
            {
                TconColorResponder.Uninstall();
                BiosODResponder.Uninstall();
                SmartAttentionAgent.Instance.Uninstall();
            }
            else if (e.Name == "PowerStatusChangeEvent")
            {
                var ac = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
                SmartAttentionAgent.Instance.AfterPowerChange(ac ? PowerMode.ACmode : PowerMode.DCmode);
            }
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
            {
                SmartAttentionAgent.Instance.AfterSessionLogon();
            }
        }
    }
}
