namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>The hours of the day Windows considers the machine in use.</summary>
    public class GetWindowsActiveHourSettingResult
    {
        public bool Success { get; set; }

        public int ActiveHourStart { get; set; }

        public int ActiveHourEnd { get; set; }
    }

    /// <summary>
    /// Whether the scheduled update hour falls in the active hours, and if so the hours (and day shift) it should
    /// move to.
    /// </summary>
    public class ScheduleUpdateActiveHoursResult
    {
        public bool NeedChangeSchedulerTime { get; set; }

        public int ModifiedHourStart { get; set; }

        public int ModifiedHourEnd { get; set; }

        public int AddDay { get; set; }
    }

    /// <summary>
    /// The active hours of this machine and the schedule time they lead to.
    /// </summary>
    public interface IScheduleUpdateActiveHours
    {
        GetWindowsActiveHourSettingResult GetActiveHourSetting();

        ScheduleUpdateActiveHoursResult GetChangeSchedulerTime();
    }
}
