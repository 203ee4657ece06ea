using System;
using System.Globalization;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Between the addin's update schedule and the schedule trigger of its scheduled task.
    /// </summary>
    public static class ScheduleTriggerExtension
    {
        public static ScheduleTrigger ToScheduleTrigger(UpdateScheduleXMLData data)
        {
            var trigger = new ScheduleTrigger();
            TimeSpan time;
            DateTime start = DateTime.Today;
            if (TimeSpan.TryParse(data?.UTCTimeToCheck ?? string.Empty, CultureInfo.InvariantCulture, out time))
            {
                start = DateTime.SpecifyKind(DateTime.UtcNow.Date + time, DateTimeKind.Utc).ToLocalTime();
            }
            trigger.TriggerTime = start;
            switch (data?.ScheduleFrequencyState ?? ScheduleFrequency.Weekly)
            {
                case ScheduleFrequency.Daily:
                    trigger.Type = ScheduleTypes.Daily;
                    trigger.DaysIntervals = 1;
                    break;
                case ScheduleFrequency.Monthly:
                    trigger.MonthsOfYear = data.MonthOfYearState ?? MonthsOfYear.Default;
                    if (data.DaysOfMonth != null)
                    {
                        trigger.Type = ScheduleTypes.Monthly;
                        trigger.DaysOfMonth = data.DaysOfMonth;
                    }
                    else
                    {
                        trigger.Type = ScheduleTypes.MonthlyDOW;
                        trigger.DaysOfWeek = data.DayOfWeekState ?? DaysOfWeek.Monday;
                        trigger.WeeksOfMonth = data.WeeksOfMonthState ?? WeeksOfMonth.FirstWeek;
                    }
                    break;
                default:
                    trigger.Type = ScheduleTypes.Weekly;
                    trigger.DaysOfWeek = data?.DayOfWeekState ?? DaysOfWeek.Monday;
                    trigger.WeeksIntervals = 1;
                    break;
            }
            return trigger;
        }

        /// <summary>The schedule a trigger runs on (its time of day kept in UTC).</summary>
        public static UpdateScheduleXMLData ToXMLData(this ScheduleTrigger trigger)
        {
            var data = new UpdateScheduleXMLData
            {
                UTCTimeToCheck = trigger.TriggerTime.ToUniversalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                DayOfWeekState = trigger.DaysOfWeek,
                WeeksOfMonthState = trigger.WeeksOfMonth,
                MonthOfYearState = trigger.MonthsOfYear,
                DaysOfMonth = trigger.DaysOfMonth,
            };
            switch (trigger.Type)
            {
                case ScheduleTypes.Daily:
                    data.ScheduleFrequencyState = ScheduleFrequency.Daily;
                    break;
                case ScheduleTypes.Monthly:
                case ScheduleTypes.MonthlyDOW:
                    data.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                    break;
                default:
                    data.ScheduleFrequencyState = ScheduleFrequency.Weekly;
                    break;
            }
            return data;
        }
    }
}
