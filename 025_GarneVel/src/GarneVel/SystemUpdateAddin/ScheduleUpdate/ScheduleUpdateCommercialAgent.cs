using System;
using System.Linq;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using GarneVel.SystemUpdateAddin.Wrappers;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// The schedule of a commercial install, under group policy: the policy last applied is kept in the registry,
    /// and a changed policy makes the weekly task again; the older day-of-week policy is applied once per value.
    /// </summary>
    public class ScheduleUpdateCommercialAgent : ScheduleUpdateBaseAgent
    {
        private const string SchedulerRegPath = "HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler";
        private readonly RegistryHelper _registry;

        public ScheduleUpdateCommercialAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours,
            RegistryHelper registry, IADPolicyAgentWrapper aDPolicyAgent)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, aDPolicyAgent)
        {
            _registry = registry;
        }

        private string DayOfWeekPolicy => _ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek + ";" + _ADPolicyAgent.AutoUpdateTriggerTime.ToString("s");

        private string SchedulePolicy => string.Join(";", _ADPolicyAgent.IsAutoUpdateEnabled, _ADPolicyAgent.AutoUpdateScheduleMonthsOfYear,
            string.Join(",", _ADPolicyAgent.AutoUpdateScheduleDaysOfMonths ?? Enumerable.Empty<int>()), _ADPolicyAgent.AutoUpdateScheduleWeeksOfMonth,
            _ADPolicyAgent.AutoUpdateScheduleDaysOfWeek, DayOfWeekPolicy);

        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask()
        {
            var day = _ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek;
            return new AutoUpdateScheduleDayOfWeekWrapper
            {
                IsAutoUpdateScheduleDayOfWeek = day >= 0,
                DayOfWeek = day >= 0 ? (DayOfWeek)day : DayOfWeek.Monday,
                AutoUpdateTriggerTime = _ADPolicyAgent.AutoUpdateTriggerTime,
                IsMonthOrDayPolicyWasRunned = _registry.QueryValue(SchedulerRegPath, "DayOfWeekPolicyApplied") == DayOfWeekPolicy
            };
        }

        protected override bool NeedRecreate(out bool groupPolicyUpdated)
        {
            var policy = SchedulePolicy;
            groupPolicyUpdated = _registry.QueryValue(SchedulerRegPath, "SchedulePolicy") != policy;
            if (groupPolicyUpdated)
            {
                _registry.WriteValue(SchedulerRegPath, "SchedulePolicy", policy);
            }

            return groupPolicyUpdated || !ScheduleEventRegisted();
        }

        /// <summary>True when a day-of-week or time policy is set; it is then recorded as applied.</summary>
        protected override bool UpdateTaskScheduleForOldPolicy()
        {
            if (_ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek < 0 && _ADPolicyAgent.AutoUpdateTriggerTime == DateTime.MinValue)
            {
                return false;
            }

            _registry.WriteValue(SchedulerRegPath, "DayOfWeekPolicyApplied", DayOfWeekPolicy);
            return true;
        }

        protected override bool IsExistsMonthOrDayPolicy() => _ADPolicyAgent.MonthlyUpdateEnabled;
    }
}
