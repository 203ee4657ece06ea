/*
 * Turns a scheduled task into the schedule data the update feature stores, for weekly,
 * monthly-by-date and monthly-by-weekday triggers. It starts from UpdateScheduleXMLData.Default
 * and copies the next run time and the enabled state. It then fills only the fields that belong to
 * the trigger kind and clears the others. A missing task, a missing trigger or any other trigger
 * kind gives null.
 */
using System.Globalization;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

// ReSharper disable once CheckNamespace
namespace Microsoft.Win32.TaskScheduler
{
    public static class TaskExtension
    {
        public static UpdateScheduleXMLData ToUpdateScheduleXMLData(this TaskWrapper task)
        {
            var trigger = task?.Trigger;
            // Because && binds tighter than ||, this reads as: no task, or no trigger, or a
            // trigger that is none of the three supported kinds.
            if (task == null || trigger == null || trigger.TriggerType != TaskTriggerType.Weekly && trigger.TriggerType != TaskTriggerType.Monthly &&
                trigger.TriggerType != TaskTriggerType.MonthlyDOW)
            {
                return null;
            }

            var result = UpdateScheduleXMLData.Default;
            // Only the time of day of the next run is kept, formatted as HH:mm:ss in invariant
            // culture (for example 14:05:00); the date is dropped.
            result.UTCTimeToCheck = task.NextRunTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            result.ScheduleSwitchState = task.Enabled ? ScheduleSwitch.On : ScheduleSwitch.Off;
            // A disabled task also turns the recommended switch off, while an enabled one keeps
            // whatever the default set.
            if (result.ScheduleSwitchState == ScheduleSwitch.Off)
            {
                result.RecommendedSwitchState = RecommendedSwitch.Off;
            }

            if (trigger.TriggerType == TaskTriggerType.Weekly)
            {
                var weeklyTrigger = trigger as WeeklyTrigger;

                result.ScheduleFrequencyState = ScheduleFrequency.Weekly;
                // These casts keep the numeric flag bits, so each mapping holds only while the
                // task library's enum and the local enum share bit values.
                result.DayOfWeekState = (DaysOfWeek)weeklyTrigger.DaysOfWeek;
                // Fields of the other trigger kinds are cleared so that no default value is read
                // as part of this schedule.
                result.WeeksOfMonthState = null;
                result.MonthOfYearState = null;
                result.DaysOfMonth = null;
            }
            else if(trigger.TriggerType == TaskTriggerType.Monthly)
            {
                var monthlyTrigger = trigger as MonthlyTrigger;

                result.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                result.MonthOfYearState = (MonthsOfYear)monthlyTrigger.MonthsOfYear;
                result.DaysOfMonth = monthlyTrigger.DaysOfMonth;
                result.DayOfWeekState = null;
                result.WeeksOfMonthState = null;
            }
            else if(trigger.TriggerType == TaskTriggerType.MonthlyDOW)
            {
                var monthlyDOWTrigger = trigger as MonthlyDOWTrigger;

                // Both monthly kinds map to Monthly; they differ in whether DaysOfMonth is set or
                // the weekday and week fields are set.
                result.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                result.MonthOfYearState = (MonthsOfYear)monthlyDOWTrigger.MonthsOfYear;
                result.DaysOfMonth = null;
                result.DayOfWeekState = (DaysOfWeek)monthlyDOWTrigger.DaysOfWeek;
                result.WeeksOfMonthState = (WeeksOfMonth)monthlyDOWTrigger.WeeksOfMonth;
            }

            return result;
        }
    }
}
