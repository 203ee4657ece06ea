// Stand-in for the TaskScheduler package's DailyTrigger: a CalendarTrigger with ScheduleByDay in the task XML.
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class DailyTrigger : DelayedTrigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.Daily;

        public short DaysInterval
        {
            get => short.TryParse(Child("ScheduleByDay", "DaysInterval").Value, out var days) ? days : (short)1;
            set => Child("ScheduleByDay", "DaysInterval").Value = value.ToString();
        }
    }
}
