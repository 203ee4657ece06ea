using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;

namespace SelveZo.Entry
{
    /// <summary>
    /// The BIOS assistant addin: the host finds it through this export and hands it every request.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "SelveZo";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }
    }
}
