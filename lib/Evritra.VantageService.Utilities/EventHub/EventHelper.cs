using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel;
using GarneVel.RpcCommon;
using System.Linq;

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

        /// <summary>
        /// Listens, on a thread of its own, for the events this caller's subscriptions reach (service command
        /// Listen): each is handed to <paramref name="onEvent"/> until it answers other than Success.
        /// </summary>
        public static void Listen(System.Func<Event, RpcCallbackResult> onEvent)
        {
            new System.Threading.Thread(() =>
            {
                var request = new Request { Contract = "GarneVel.EventHub", Command = "Listen" };
                new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson(),
                    progress => onEvent(Event.FromJson(Response.FromJson(progress).Payload)));
            }) { IsBackground = true }.Start();
        }

        private static int Subscription(string command, CustomEventSubArgs subArgs)
        {
            var subscription = new EventSubscription { Name = subArgs.EventName, SubscriptionArgsJson = subArgs.ToJson() };
            var request = new Request { Contract = "GarneVel.EventHub", Command = command, Payload = subscription.ToJson() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson())).ErrorCode;
        }

        /// <summary>Schedules the tasks of <paramref name="subArgs"/> for this addin (service command RegisterEvent).</summary>
        public static int RegisterEvent(ScheduleSubArgs subArgs) => Subscription("RegisterEvent", new EventSubscription
        {
            Name = "ScheduleEvent",
            SubscriptionArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(subArgs),
        });

        /// <summary>Drops this addin's schedule of the task <paramref name="taskName"/> (service command UnRegisterEvent).</summary>
        public static int UnRegisterScheduleEvent(string taskName) => Subscription("UnRegisterEvent", new EventSubscription
        {
            Name = "ScheduleEvent",
            SubscriptionArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(new ScheduleSubArgs { Schedules = new[] { new ScheduleSubscription { TaskName = taskName } } }),
        });

        /// <summary>Schedules one task for this addin (service command RegisterEvent).</summary>
        public static int RegisterEvent(ScheduleSubscription schedule) => RegisterEvent(new ScheduleSubArgs { Schedules = new[] { schedule } });

        /// <summary>Drops this addin's schedules of the tasks of <paramref name="subArgs"/> (service command UnRegisterEvent).</summary>
        public static int UnRegisterEvent(ScheduleSubArgs subArgs) => Subscription("UnRegisterEvent", new EventSubscription
        {
            Name = "ScheduleEvent",
            SubscriptionArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(subArgs),
        });

        /// <summary>This addin's subscriptions, as the service keeps them (EventPump/&lt;addin&gt;.xml), or null.</summary>
        public static EventSubscription[] GetEventSubscription()
        {
            var file = System.IO.Path.Combine(VantageConfigUtil.ServiceConfigRoot, "EventPump", Addin.AddinEnvironment.Name + ".xml");
            if (!System.IO.File.Exists(file))
            {
                return null;
            }

            return System.Xml.Linq.XDocument.Load(file).Descendants("EventSubscription")
                .Select(element => EventSubscription.FromXml(element.ToString())).ToArray();
        }

        /// <summary>Subscribes this addin to a custom event by its subscription (service command RegisterEvent).</summary>
        public static int RegisterCustomEvent(EventSubscription subscription) => Subscription("RegisterEvent", subscription);

        public static int UnRegisterCustomEvent(EventSubscription subscription) => Subscription("UnRegisterEvent", subscription);

        private static int Subscription(string command, EventSubscription subscription)
        {
            var request = new Request { Contract = "GarneVel.EventHub", Command = command, Payload = subscription.ToJson() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson())).ErrorCode;
        }
    }
}
