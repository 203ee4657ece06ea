using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel;

namespace Evritra.VantageService.Utilities.EventHub
{
    /// <summary>
    /// Talks to the service's event hub (contract GarneVel.EventHub).
    /// </summary>
    public static class EventHelper
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Hands an event to the service, which delivers it to its subscribers; returns the hub's error code
        /// (0 when taken).
        /// </summary>
        public static int FireCustomEvent(Event customEvent)
        {
            var request = new Request { Contract = "GarneVel.EventHub", Command = "FireEvent", Payload = customEvent.ToJson() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson())).ErrorCode;
        }
    }
}
