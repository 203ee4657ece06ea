using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// One scheduled task: its name (what ScheduleEvent carries when it runs) and when it runs.
    /// </summary>
    public class ScheduleSubscription : Serialization<ScheduleSubscription>
    {
        public string TaskName { get; set; }

        public ScheduleTrigger[] Triggers { get; set; }
    }
}
