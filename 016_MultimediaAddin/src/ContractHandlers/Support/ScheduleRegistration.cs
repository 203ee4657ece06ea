using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel;
using Newtonsoft.Json;

namespace MultimediaAddin.ContractHandlers.Support
{
    /// <summary>
    /// Registers and drops the addin's scheduled tasks with the service's event hub; a run reaches the addin as
    /// OnSchedulerEvent with the task's name. Answers the hub's error code (0 when taken).
    /// </summary>
    public static class ScheduleRegistration
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        public static int Register(string taskName, params ScheduleTrigger[] triggers) =>
            Send("RegisterEvent", new ScheduleSubscription { TaskName = taskName, Triggers = triggers });

        public static int Unregister(string taskName) => Send("UnRegisterEvent", new ScheduleSubscription { TaskName = taskName });

        private static int Send(string command, ScheduleSubscription schedule)
        {
            var subscription = new EventSubscription
            {
                Name = "ScheduleEvent",
                SubscriptionArgsJson = JsonConvert.SerializeObject(new ScheduleSubArgs { Schedules = new[] { schedule } }),
            };
            var request = new Request { Contract = "GarneVel.EventHub", Command = command, Payload = subscription.ToJson() };
            return Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson())).ErrorCode;
        }
    }
}
