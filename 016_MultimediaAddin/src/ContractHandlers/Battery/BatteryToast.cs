using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.Messaging;
using MultimediaAddin.ContractHandlers.Support;
using MultimediaAddin.MetricsHelper;

namespace MultimediaAddin.ContractHandlers.Battery
{
    /// <summary>
    /// The monthly battery parts toast: on a device with a battery a monthly task (a day and minute drawn once)
    /// is registered with the service, and each run queues the message of the same name for the companion app.
    /// </summary>
    public class BatteryToast
    {
        private const string CompanionApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        private static readonly Lazy<BatteryToast> _instance = new Lazy<BatteryToast>(() => new BatteryToast("EvritraBatteryPartSalesMonthlyToast"));

        protected BatteryToast(string taskName)
        {
            TaskName = taskName;
        }

        public string TaskName { get; }

        public static BatteryToast Instance() => _instance.Value;

        /// <summary>
        /// Pops the toast at once when a request asks for it (command LocalTestForDebug, payload the task name).
        /// </summary>
        public void LocalTestForDebug(Request req)
        {
            if (req?.Command == "LocalTestForDebug" && req.Payload == TaskName)
            {
                PopToast();
            }
        }

        public void UpdateSchedule()
        {
            if (!BatteryInfo.IsPresent())
            {
                Restore();
                return;
            }

            var trigger = new ScheduleTrigger
            {
                Type = ScheduleTypes.Monthly,
                TriggerTime = DateTime.Today.AddMinutes(CommonRequest.GetRandomNumber(24 * 60)),
                DaysOfMonth = new[] { 1 + CommonRequest.GetRandomNumber(28) },
                MonthsOfYear = (MonthsOfYear)0xFFF,
            };
            LogUtil.Logger.Info($"{TaskName}: schedule registered, {ScheduleRegistration.Register(TaskName, trigger)}");
        }

        public bool PopToast()
        {
            if (!BatteryInfo.IsPresent())
            {
                return false;
            }

            var queued = MessagingHelper.QueueMessage(TaskName, null, CompanionApp);
            EventLogger.Instance?.Log(new UserEventObject("ToastQueued", new { TaskName, Queued = queued }));
            return queued;
        }

        public void Restore()
        {
            ScheduleRegistration.Unregister(TaskName);
        }
    }

    /// <summary>
    /// The second battery parts campaign, on its own monthly task.
    /// </summary>
    public class BatteryToastEx : BatteryToast
    {
        private static readonly Lazy<BatteryToastEx> _instance = new Lazy<BatteryToastEx>(() => new BatteryToastEx());

        private BatteryToastEx() : base("EvritraBatteryPartSalesMonthlyToastEx")
        {
        }

        public static new BatteryToastEx Instance() => _instance.Value;
    }
}
