using System.Collections.Generic;

namespace Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>The reply of SystemOptimization.SystemUpdate / Get-UpdateSchedule: the schedule's settings by name.</summary>
    public class ScheduleResponse
    {
        public string Status { get; set; }
        public IList<ScheduleItem> ScheduleList { get; set; } = new List<ScheduleItem>();
    }

    public class ScheduleItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
