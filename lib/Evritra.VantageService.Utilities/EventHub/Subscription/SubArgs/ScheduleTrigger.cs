using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// When a scheduled task runs: from TriggerTime on, by its Type (every DaysIntervals days, on DaysOfWeek every
    /// WeeksIntervals weeks or RandomDays days drawn from DaysOfWeek, on DaysOfMonth (-1 the last day) or
    /// WeeksOfMonth in MonthsOfYear, when idle, or a task scheduler XML), each run delayed by up to RandomDelay.
    /// </summary>
    public class ScheduleTrigger
    {
        public ScheduleTypes Type { get; set; }

        public DateTime TriggerTime { get; set; }

        public TimeSpan RandomDelay { get; set; }

        public short? DaysIntervals { get; set; }

        public int? RandomDays { get; set; }

        public DaysOfWeek? DaysOfWeek { get; set; }

        public short? WeeksIntervals { get; set; }

        public int[] DaysOfMonth { get; set; }

        public MonthsOfYear? MonthsOfYear { get; set; }

        public WeeksOfMonth? WeeksOfMonth { get; set; }

        public string Xml { get; set; }

        /// <summary>A trigger every <paramref name="daysInterval"/> days from <paramref name="startTime"/>, started up to
        /// <paramref name="randomDelay"/> late.</summary>
        public static ScheduleTrigger CreateDailyTrigger(string startTime, string randomDelay = "00:00:00", int daysInterval = 1) => new ScheduleTrigger
        {
            Type = ScheduleTypes.Daily,
            TriggerTime = DateTime.Parse(startTime),
            RandomDelay = TimeSpan.Parse(randomDelay),
            DaysIntervals = (short)daysInterval,
        };

        /// <summary>Every week on <paramref name="daysOfWeek"/> at the time of day of <paramref name="triggerTime"/>.</summary>
        public static ScheduleTrigger CreateWeeklyTrigger(string triggerTime, string randomDelay, DaysOfWeek daysOfWeek) => new ScheduleTrigger
        {
            Type = ScheduleTypes.Weekly,
            TriggerTime = DateTime.Parse(triggerTime),
            RandomDelay = TimeSpan.Parse(randomDelay),
            DaysOfWeek = daysOfWeek,
            WeeksIntervals = 1,
        };
    }
}
