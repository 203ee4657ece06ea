using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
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

        /// <summary>Subscribes this addin to the event its arguments name (service command RegisterEvent).</summary>
        public static int RegisterEvent(CustomEventSubArgs subArgs) => Subscription("RegisterEvent", subArgs);

        public static int UnRegisterEvent(CustomEventSubArgs subArgs) => Subscription("UnRegisterEvent", subArgs);

        private static int Subscription(string command, CustomEventSubArgs subArgs)
        {
            var subscription = new EventSubscription { Name = subArgs.EventName, SubscriptionArgsJson = subArgs.ToJson() };
            var request = new Request { Contract = "GarneVel.EventHub", Command = command, Payload = subscription.ToJson() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson())).ErrorCode;
        }
    }
}
