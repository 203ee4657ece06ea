using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using SmartColorAddin.ContractHandlers;
using SmartColorAddin.Entry.Dispatcher;

namespace SmartColorAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "SmartColorAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Unloading the client removes the colour settings, as the scenario addin does on the same event.
        /// </summary>
        public override void OnCustomEvents(Event e)
        {
            if (e.Name == "UnloadBaiyingEvent")
            {
                SmartColorResponder.Uninstall();
            }
        }
    }
}
