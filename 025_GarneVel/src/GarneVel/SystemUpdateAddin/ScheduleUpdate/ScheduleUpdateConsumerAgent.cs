using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using GarneVel.SystemUpdateAddin.Wrappers;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// The schedule of a consumer install: no group policy, so the weekly task is only made again when the service
    /// no longer holds its subscription.
    /// </summary>
    public class ScheduleUpdateConsumerAgent : ScheduleUpdateBaseAgent
    {
        public ScheduleUpdateConsumerAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, null)
        {
        }

        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask()
        {
            return new AutoUpdateScheduleDayOfWeekWrapper { IsMonthOrDayPolicyWasRunned = true };
        }

        protected override bool NeedRecreate(out bool groupPolicyUpdated)
        {
            groupPolicyUpdated = false;
            return !ScheduleEventRegisted();
        }

        protected override bool UpdateTaskScheduleForOldPolicy() => false;

        protected override bool IsExistsMonthOrDayPolicy() => false;
    }
}
