using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.Messaging;
using Newtonsoft.Json;

namespace MultimediaAddin.ContractHandlers.Support
{
    /// <summary>
    /// Support schedules: the health report schedule the user sets (registered with the service as the task
    /// EvritraSupportHealthReportSchedule; each run queues the health report message for the companion app),
    /// and, for the support data the app refreshes (warranty, orders, scans, updates, security), a refresh time
    /// drawn once per device and kept, so that devices do not all ask the servers at once.
    /// </summary>
    public class SupportSchedule
    {
        public const string HealthReportTaskName = "EvritraSupportHealthReportSchedule";

        private const string RegPath = @"Software\Evritra\VantageService\AddinData\MultimediaAddin\SupportSchedule";

        private const string CompanionApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        private static readonly Lazy<SupportSchedule> _instance = new Lazy<SupportSchedule>(() => new SupportSchedule());

        public static SupportSchedule Instance() => _instance.Value;

        /// <summary>
        /// Runs the health report task at once when a request asks for it (command LocalTestForDebug, payload
        /// the task name).
        /// </summary>
        public void LocalTestForDebug(Request req)
        {
            if (req?.Command == "LocalTestForDebug" && req.Payload == HealthReportTaskName)
            {
                RunHealthReportSchedule();
            }
        }

        /// <summary>
        /// Stores the schedule (a ScheduleTrigger as JSON) and registers the task; false when the payload is no
        /// schedule or the service refused it.
        /// </summary>
        public bool SetHealthReportSchedule(string payload)
        {
            var trigger = string.IsNullOrEmpty(payload) ? null : JsonConvert.DeserializeObject<ScheduleTrigger>(payload);
            if (trigger == null || ScheduleRegistration.Register(HealthReportTaskName, trigger) != 0)
            {
                return false;
            }

            CommonRequest.WriteRegString(RegPath, "HealthReport", payload);
            return true;
        }

        public string GetHealthReportSchedule() => CommonRequest.ReadRegString(RegPath, "HealthReport");

        public bool DeleteHealthReportSchedule()
        {
            if (string.IsNullOrEmpty(GetHealthReportSchedule()))
            {
                return false;
            }

            ScheduleRegistration.Unregister(HealthReportTaskName);
            CommonRequest.WriteRegString(RegPath, "HealthReport", string.Empty);
            return true;
        }

        public void RunHealthReportSchedule()
        {
            LogUtil.Logger.Info("SupportSchedule: health report schedule runs");
            MessagingHelper.QueueMessage("HealthReportSchedule", null, CompanionApp);
        }

        /// <summary>
        /// The refresh time of one kind of support data: weekday (0 Sunday) and minute of the day, drawn once.
        /// </summary>
        public string GetScheduleInfo(string name)
        {
            var info = CommonRequest.ReadRegString(RegPath, name);
            if (string.IsNullOrEmpty(info))
            {
                info = JsonConvert.SerializeObject(new Dictionary<string, int>
                {
                    ["DayOfWeek"] = CommonRequest.GetRandomNumber(7),
                    ["MinuteOfDay"] = CommonRequest.GetRandomNumber(24 * 60),
                });
                CommonRequest.WriteRegString(RegPath, name, info);
            }

            return info;
        }

        public void Restore()
        {
            DeleteHealthReportSchedule();
        }
    }
}
