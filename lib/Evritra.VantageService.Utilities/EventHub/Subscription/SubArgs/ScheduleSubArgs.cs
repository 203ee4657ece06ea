using System;
using System.Linq;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// A subscription to ScheduleEvent: the scheduled tasks whose runs the subscriber receives, each by its task name.
    /// </summary>
    public class ScheduleSubArgs : EventSubArgs
    {
        public ScheduleSubscription[] Schedules { get; set; } = Array.Empty<ScheduleSubscription>();

        public static string HashOf(string taskName)
        {
            return "ScheduleEvent." + taskName;
        }

        public override string[] GetEventHashes()
        {
            return (Schedules ?? Array.Empty<ScheduleSubscription>()).Select(s => HashOf(s.TaskName)).ToArray();
        }

        public override bool TryRemove(EventSubArgs other, out string[] removedItems)
        {
            var names = (other as ScheduleSubArgs)?.Schedules?.Select(s => s.TaskName).ToList() ?? new System.Collections.Generic.List<string>();
            var removed = (Schedules ?? Array.Empty<ScheduleSubscription>()).Where(s => names.Contains(s.TaskName)).ToArray();
            Schedules = (Schedules ?? Array.Empty<ScheduleSubscription>()).Except(removed).ToArray();
            removedItems = removed.Select(s => HashOf(s.TaskName)).ToArray();
            return removed.Length > 0;
        }

        /// <summary>
        /// A schedule of the same task name replaces the one held; others are added.
        /// </summary>
        public override void AddOrUpdate(EventSubArgs other)
        {
            var added = (other as ScheduleSubArgs)?.Schedules ?? Array.Empty<ScheduleSubscription>();
            Schedules = (Schedules ?? Array.Empty<ScheduleSubscription>()).Where(s => added.All(a => a.TaskName != s.TaskName))
                .Concat(added).ToArray();
        }
    }
}
