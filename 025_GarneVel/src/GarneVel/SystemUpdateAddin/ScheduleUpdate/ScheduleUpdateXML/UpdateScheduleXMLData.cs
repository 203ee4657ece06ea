using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    /// <summary>
    /// A package-type switch of automatic updates (drivers and others, BIOS and firmware): on or off, and whether the
    /// user has set it (active) or it only follows the schedule.
    /// </summary>
    public class PackageTypeSwitch
    {
        public bool IsSwitchOn { get; set; }

        public bool IsSwitchActive { get; set; }

        /// <summary>The schedule-item value: ON, OFF, OnAndInactive or OffAndInactive.</summary>
        public override string ToString()
        {
            return IsSwitchActive ? (IsSwitchOn ? "ON" : "OFF") : (IsSwitchOn ? "OnAndInactive" : "OffAndInactive");
        }

        public static PackageTypeSwitch Parse(string value)
        {
            return value == null ? null : new PackageTypeSwitch
            {
                IsSwitchActive = !value.Contains("Inactive"),
                IsSwitchOn = value == "ON" || value == "OnAndInactive",
            };
        }
    }

    /// <summary>
    /// The automatic-update schedule as UpdateSchedule.xml keeps it (one schedule item per setting). A setting the
    /// file or request leaves out is null.
    /// </summary>
    public class UpdateScheduleXMLData
    {
        public ScheduleSwitch? ScheduleSwitchState { get; set; }
        public ScheduleFrequency? ScheduleFrequencyState { get; set; }
        public SchedulePackageType? PackageTypeState { get; set; }
        public RecommendedSwitch? RecommendedSwitchState { get; set; }
        public DaysOfWeek? DayOfWeekState { get; set; }
        public WeeksOfMonth? WeeksOfMonthState { get; set; }
        public MonthsOfYear? MonthOfYearState { get; set; }
        public int[] DaysOfMonth { get; set; }
        public string UTCTimeToCheck { get; set; }
        public string Notify { get; set; }
        public PackageTypeSwitch DriversAndOtherSwitchState { get; set; }
        public PackageTypeSwitch BIOSAndFirmwareSwitchState { get; set; }

        /// <summary>The schedule of a machine that never set one: on, weekly on Monday at 03:00, critical and recommended.</summary>
        public static UpdateScheduleXMLData Default => new UpdateScheduleXMLData
        {
            ScheduleSwitchState = ScheduleSwitch.On,
            ScheduleFrequencyState = ScheduleFrequency.Weekly,
            PackageTypeState = SchedulePackageType.CriticalAndRecommended,
            RecommendedSwitchState = RecommendedSwitch.ON,
            DayOfWeekState = DaysOfWeek.Monday,
            UTCTimeToCheck = "03:00:00",
        };

        public UpdateScheduleXMLData Clone()
        {
            var copy = (UpdateScheduleXMLData)MemberwiseClone();
            copy.DaysOfMonth = DaysOfMonth?.ToArray();
            copy.DriversAndOtherSwitchState = PackageTypeSwitch.Parse(DriversAndOtherSwitchState?.ToString());
            copy.BIOSAndFirmwareSwitchState = PackageTypeSwitch.Parse(BIOSAndFirmwareSwitchState?.ToString());
            return copy;
        }

        /// <summary>Takes each setting the other schedule has.</summary>
        public void Merge(UpdateScheduleXMLData other)
        {
            if (other == null)
            {
                return;
            }
            ScheduleSwitchState = other.ScheduleSwitchState ?? ScheduleSwitchState;
            ScheduleFrequencyState = other.ScheduleFrequencyState ?? ScheduleFrequencyState;
            PackageTypeState = other.PackageTypeState ?? PackageTypeState;
            RecommendedSwitchState = other.RecommendedSwitchState ?? RecommendedSwitchState;
            DayOfWeekState = other.DayOfWeekState ?? DayOfWeekState;
            WeeksOfMonthState = other.WeeksOfMonthState ?? WeeksOfMonthState;
            MonthOfYearState = other.MonthOfYearState ?? MonthOfYearState;
            DaysOfMonth = other.DaysOfMonth ?? DaysOfMonth;
            UTCTimeToCheck = other.UTCTimeToCheck ?? UTCTimeToCheck;
            Notify = other.Notify ?? Notify;
            DriversAndOtherSwitchState = other.DriversAndOtherSwitchState ?? DriversAndOtherSwitchState;
            BIOSAndFirmwareSwitchState = other.BIOSAndFirmwareSwitchState ?? BIOSAndFirmwareSwitchState;
        }

        /// <summary>
        /// 0 when both schedules are the same; 1 when the scheduled task must change (on/off, frequency, days or
        /// time); 2 when only the other settings differ.
        /// </summary>
        public int Compare(UpdateScheduleXMLData other)
        {
            if (other == null)
            {
                return 1;
            }
            if (ScheduleSwitchState != other.ScheduleSwitchState || ScheduleFrequencyState != other.ScheduleFrequencyState ||
                DayOfWeekState != other.DayOfWeekState || WeeksOfMonthState != other.WeeksOfMonthState ||
                MonthOfYearState != other.MonthOfYearState || UTCTimeToCheck != other.UTCTimeToCheck ||
                !(DaysOfMonth ?? new int[0]).SequenceEqual(other.DaysOfMonth ?? new int[0]))
            {
                return 1;
            }
            if (PackageTypeState != other.PackageTypeState || RecommendedSwitchState != other.RecommendedSwitchState ||
                Notify != other.Notify || DriversAndOtherSwitchState?.ToString() != other.DriversAndOtherSwitchState?.ToString() ||
                BIOSAndFirmwareSwitchState?.ToString() != other.BIOSAndFirmwareSwitchState?.ToString())
            {
                return 2;
            }
            return 0;
        }

        public override bool Equals(object obj)
        {
            return Compare(obj as UpdateScheduleXMLData) == 0;
        }

        public override int GetHashCode()
        {
            return (UTCTimeToCheck ?? string.Empty).GetHashCode();
        }

        /// <summary>The settings as schedule items (those that are set).</summary>
        public IEnumerable<ScheduleItem> ToScheduleItems()
        {
            var items = new List<ScheduleItem>();
            Add(items, "SchedulerAbility", ScheduleSwitchState?.ToString().ToUpperInvariant());
            Add(items, "Frequency", ScheduleFrequencyState?.ToString());
            Add(items, "PackageType", PackageTypeState?.ToString());
            Add(items, "RecommendedAutoUpdates", RecommendedSwitchState?.ToString().ToUpperInvariant());
            Add(items, "DayOfWeek", DayOfWeekState?.ToString());
            Add(items, "WeeksOfMonth", WeeksOfMonthState?.ToString());
            Add(items, "MonthOfYear", MonthOfYearState?.ToString());
            Add(items, "DayOfMonth", DaysOfMonth == null ? null : string.Join(",", DaysOfMonth));
            Add(items, "UTCTimeToCheck", UTCTimeToCheck);
            Add(items, "Notify", Notify);
            Add(items, "DriversAndOtherAutoUpdates", DriversAndOtherSwitchState?.ToString());
            Add(items, "BIOSAndFirmwareAutoUpdates", BIOSAndFirmwareSwitchState?.ToString());
            return items;
        }

        private static void Add(List<ScheduleItem> items, string name, string value)
        {
            if (value != null)
            {
                items.Add(new ScheduleItem { name = name, value = value });
            }
        }

        /// <summary>The schedule the items describe (names and values as ToScheduleItems writes them, any letter case).</summary>
        public static UpdateScheduleXMLData FromScheduleItems(IEnumerable<ScheduleItem> items)
        {
            var data = new UpdateScheduleXMLData();
            foreach (var item in items ?? Enumerable.Empty<ScheduleItem>())
            {
                string value = item?.value;
                if (value == null)
                {
                    continue;
                }
                switch (item.name)
                {
                    case "SchedulerAbility": data.ScheduleSwitchState = ParseEnum<ScheduleSwitch>(value); break;
                    case "Frequency": data.ScheduleFrequencyState = ParseEnum<ScheduleFrequency>(value); break;
                    case "PackageType": data.PackageTypeState = ParseEnum<SchedulePackageType>(value); break;
                    case "RecommendedAutoUpdates": data.RecommendedSwitchState = ParseEnum<RecommendedSwitch>(value); break;
                    case "DayOfWeek": data.DayOfWeekState = ParseEnum<DaysOfWeek>(value); break;
                    case "WeeksOfMonth": data.WeeksOfMonthState = ParseEnum<WeeksOfMonth>(value); break;
                    case "MonthOfYear": data.MonthOfYearState = ParseEnum<MonthsOfYear>(value); break;
                    case "DayOfMonth":
                        data.DaysOfMonth = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(d => int.Parse(d.Trim(), CultureInfo.InvariantCulture)).ToArray();
                        break;
                    case "UTCTimeToCheck": data.UTCTimeToCheck = value; break;
                    case "Notify": data.Notify = value; break;
                    case "DriversAndOtherAutoUpdates": data.DriversAndOtherSwitchState = PackageTypeSwitch.Parse(value); break;
                    case "BIOSAndFirmwareAutoUpdates": data.BIOSAndFirmwareSwitchState = PackageTypeSwitch.Parse(value); break;
                }
            }
            return data;
        }

        private static T? ParseEnum<T>(string value) where T : struct
        {
            T result;
            return Enum.TryParse(value, true, out result) ? result : (T?)null;
        }
    }
}
