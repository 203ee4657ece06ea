using Evritra.VantageService.Utilities.RegistryUtil;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// Windows' active hours (the Windows Update settings in the registry) and whether the weekly update task falls
    /// in them: then it moves to the hours outside them.
    /// </summary>
    public class ScheduleUpdateActiveHours : IScheduleUpdateActiveHours
    {
        private const string ActiveHoursRegPath = @"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        private const int DefaultTaskHour = 9;

        private readonly RegistryHelper _registry;
        private readonly ITool_ScheduleWrapper _toolSchedule;

        public ScheduleUpdateActiveHours(RegistryHelper registry, ITool_ScheduleWrapper toolSchedule)
        {
            _registry = registry;
            _toolSchedule = toolSchedule;
        }

        public GetWindowsActiveHourSettingResult GetActiveHourSetting()
        {
            var result = new GetWindowsActiveHourSettingResult();
            result.Success = int.TryParse(_registry.QueryValue(ActiveHoursRegPath, "ActiveHoursStart"), out var start) &
                             int.TryParse(_registry.QueryValue(ActiveHoursRegPath, "ActiveHoursEnd"), out var end) &&
                             start >= 0 && start < 24 && end >= 0 && end < 24 && start != end;
            result.ActiveHourStart = start;
            result.ActiveHourEnd = end;
            return result;
        }

        /// <summary>The hour of the task's next run (9 without a task) inside [start, end) needs a change, to an hour
        /// from the end of the active hours up to their start (or midnight).</summary>
        public ScheduleUpdateActiveHoursResult GetChangeSchedulerTime()
        {
            var result = new ScheduleUpdateActiveHoursResult();
            var setting = GetActiveHourSetting();
            if (!setting.Success)
            {
                return result;
            }

            var task = _toolSchedule.GetAutoUpdateTask();
            var hour = task != null && task.NextRunTime != System.DateTime.MinValue ? task.NextRunTime.Hour : DefaultTaskHour;
            int start = setting.ActiveHourStart, end = setting.ActiveHourEnd;
            result.NeedChangeSchedulerTime = start < end ? hour >= start && hour < end : hour >= start || hour < end;
            if (result.NeedChangeSchedulerTime)
            {
                result.ModifiedHourStart = end;
                result.ModifiedHourEnd = start > end ? start : 24;
            }

            return result;
        }
    }
}
