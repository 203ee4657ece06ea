using System;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// The older group policy that names one day of the week (and a time) for automatic updates, and whether the
    /// schedule it asks for was already made.
    /// </summary>
    public class AutoUpdateScheduleDayOfWeekWrapper
    {
        public bool IsAutoUpdateScheduleDayOfWeek { get; set; }

        public bool IsMonthOrDayPolicyWasRunned { get; set; }

        public DayOfWeek DayOfWeek { get; set; }

        /// <summary>MinValue when the policy names no time.</summary>
        public DateTime AutoUpdateTriggerTime { get; set; }
    }
}
