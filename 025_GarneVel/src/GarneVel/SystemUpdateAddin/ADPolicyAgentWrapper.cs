/*
 * Reads the commercial group-policy values under the machine's policy registry key and turns them
 * into typed auto-update settings: on/off flags, defer limits, the reboot delay, schedule bit
 * masks and a trigger time. Two read paths are used. Single values and the whole-key dump go
 * through the injected IRegistryQuery, and the other reads open the same subkey directly from HKLM
 * for each call. Nothing is cached, so every getter reads the registry again. Most schedule
 * getters yield null or DateTime.MinValue while EnvironmentManager reports LDM control, and read
 * errors are logged as warnings and produce that same unset result.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin
{
    public class ADPolicyAgentWrapper : IADPolicyAgentWrapper
    {
        /// <summary>
        /// Name of the policy value read by IsAutoUpdateEnabled; "1" means enabled.
        /// </summary>
        private const string strCommercialAutoUpdateEnabled = "AutoUpdateEnabled";

        private readonly IRegistryQuery _RegistryQuery;
        /// <summary>
        /// Hive-prefixed form used with IRegistryQuery; GetCommercialAdPolicyRegistry opens the
        /// same subkey without the prefix, so both strings must change together.
        /// </summary>
        private readonly string COMMERCIAL_AD_POLICY_REG_PATH = @"HKLM\Software\Policies\Evritra\Commercial Vantage";

        public ADPolicyAgentWrapper(IRegistryQuery registryQuery)
        {
            _RegistryQuery = registryQuery;
        }

        /// <summary>The notice the policy records as shown (JSON in its NotificationStatus value), or null.</summary>
        public Evritra.VantageService.Utilities.EventHub.Contract.Notification NotificationStatus
        {
            get
            {
                var status = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "NotificationStatus");
                return string.IsNullOrEmpty(status) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<Evritra.VantageService.Utilities.EventHub.Contract.Notification>(status);
            }
        }

        /// <summary>
        /// Null when the key or value is absent, true only when the value reads "1", false for any
        /// other value.
        /// </summary>
        public bool? DeferUpdateEnabled
        {
            get
            {
                return GetEnabledBooleanFromGroupPolicy("DeferUpdateEnabled");
            }
        }

        public bool DownloadBeforeConfirm
        {
            get
            {
                // A missing or unreadable policy counts as false here, unlike the nullable flags.
                return GetEnabledBooleanFromGroupPolicy("DownloadBeforeConfirm") ?? false;
            }
        }

        /// <summary>
        /// Shared tri-state reader: null when the key or value is missing, otherwise the value's
        /// text compared with "1", so a DWORD 1 gives true and 0 or any other text gives false. It
        /// has no LDM check, so the three flags using it are read even under LDM control.
        /// Exceptions are logged and give null.
        /// </summary>
        private bool? GetEnabledBooleanFromGroupPolicy(string groupPolicyName)
        {
            bool? ret = null;

            try
            {
                // A null key is allowed in a using block, and the ?. chain then leaves ret null.
                using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                {
                    ret = rkPolicyPath?.GetValue(groupPolicyName)?.ToString().Equals("1");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"ADPolicyAgentWrapper - {groupPolicyName}: {e.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Zero is treated as unset and values above 99 are capped, e.g. 150 becomes 99. The
        /// "Defer" prefix lets this be read under LDM control.
        /// </summary>
        public uint? DeferLimit
        {
            get
            {
                return GetCommercialAdPolicyRegistryIntValue("DeferUpdateEnabled.Limit");
            }
        }

        /// <summary>
        /// Zero is treated as unset; unlike the limit, no cap applies.
        /// </summary>
        public uint? DeferTime
        {
            get
            {
                return GetCommercialAdPolicyRegistryIntValue("DeferUpdateEnabled.Time");
            }
        }

        public string CompanyName
        {
            get
            {
                return GetCommercialAdPolicyRegistryStringValue("CompanyName");
            }
        }

        public bool? RebootDeleyEnabled
        {
            get
            {
                return GetEnabledBooleanFromGroupPolicy("AutoUpdateRebootDelay");
            }
        }

        /// <summary>
        /// Clamps the configured delay into the range 5 to 60, e.g. 90 becomes 60, 3 becomes 5 and
        /// 30 stays 30; an absent value stays null. No LDM check applies.
        /// </summary>
        public uint? RebootDeleyTime
        {
            get
            {
                uint? ret = null;

                try
                {
                    var data = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateRebootDelay.DelayTime");
                    using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                    {
                        ret = rkPolicyPath?.GetValueInt("AutoUpdateRebootDelay.DelayTime");
                        LogUtil.Logger.Info($"ADPolicyAgentWrapper - RebootDeleyTime: {ret}");
                        if (ret != null)
                        {
                            if (ret > 60)
                            {
                                ret = 60;
                            }
                            else if (ret < 5)
                            {
                                ret = 5;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("ADPolicyAgentWrapper - RebootDeleyTime: " + e.Message);
                }

                return ret;
            }
        }

        /// <summary>
        /// Accepts only a single digit 0 through 6, so "7", "12", " 3" or a missing value all give
        /// -1.
        /// </summary>
        public int IsAutoUpdateScheduleDayOfWeek
        {
            get
            {
                var value = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateScheduleDayOfWeek");
                if (
                    value != null &&
                    System.Text.RegularExpressions.Regex.IsMatch(value.ToString(), @"^[0-6]$")
                 )
                {
                    return int.Parse(value.ToString());
                }

                return -1;
            }
        }

        /// <summary>
        /// Weeks of month alone are not enough; they count only together with days of week,
        /// mirroring how a weekly slot needs both parts.
        /// </summary>
        public bool MonthlyUpdateEnabled
        {
            get
            {
                // Check if at least one pre-requisite is present for weekly or monthly update
                return AutoUpdateScheduleMonthsOfYear != null ||
                      (AutoUpdateScheduleDaysOfMonths?.Count() ?? 0) > 0 ||
                      (AutoUpdateScheduleWeeksOfMonth != null &&
                       AutoUpdateScheduleDaysOfWeek != null);
            }
        }

        /// <summary>
        /// Any explicit auto-update flag counts, including false, because only a non-null value is
        /// tested. Under LDM control the schedule getters return null or MinValue, so only the two
        /// EnvironmentManager package-filter conditions can make this true.
        /// </summary>
        public bool IsAutoUpdateControlByGP
        {
            get
            {
                // Check if the one of parameter is set for weekly or monthly update or daily update
                return 
                    (EnvironmentManager.Instance.PackageTypeFilterEnabled &&
                     EnvironmentManager.Instance.AutoPackageTypeFilterValue == null) ||
                    (EnvironmentManager.Instance.AutoPackageTypeFilterValue == true) ||
                    (IsAutoUpdateEnabled != null) ||
                    (AutoUpdateScheduleMonthsOfYear != null) ||
                    ((AutoUpdateScheduleDaysOfMonths?.Count() ?? 0) > 0) ||
                    (AutoUpdateScheduleWeeksOfMonth != null && AutoUpdateScheduleDaysOfWeek != null) ||
                    AutoUpdateTriggerTime != DateTime.MinValue;
            }
        }

        public MonthsOfYear? AutoUpdateScheduleMonthsOfYear
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Each value named with this prefix and holding "1" contributes the enum member
                // named by its third dot-separated segment.
                var months = GetMonthlyValues<MonthsOfYear?>("AutoUpdateMonthlySchedule.month.", (key) => (MonthsOfYear?)Enum.Parse(typeof(MonthsOfYear), key));

                // Remove command to update all moths if there is also other selection
                if (months != null &&
                   months.Count() > 1 &&
                   months.Contains(MonthsOfYear.All))
                {
                    // An "All" entry is dropped when specific months are also selected, so the
                    // mask holds just the explicit choices; a lone "All" is kept.
                    months = months.Where(month => month != MonthsOfYear.All);
                }

                MonthsOfYear? value = null;
                // months is a lazy query, so Count, Contains and Aggregate each enumerate it again
                // over the already loaded dictionary.
                if (months != null && months.Count() > 0)
                {
                    // OR-combines the selected flags into one mask; a single entry is returned as
                    // is. The null branch only satisfies the nullable type, since GetMonthlyValues
                    // already drops null entries.
                    value = months.Aggregate((MonthsOfYear? aggregatedMonths, MonthsOfYear? month) =>
                    {
                        if (aggregatedMonths != null && month != null)
                        {
                            return aggregatedMonths | month;
                        }

                        return null;
                    });
                }

                return value;
            }
        }

        public IEnumerable<int> AutoUpdateScheduleDaysOfMonths
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // A semicolon-separated list in one value; missing value leaves daysRaw null and
                // the result null.
                var daysRaw = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateDailySchedule.days")?.Split(';')?.ToList();
                var lastDay = daysRaw?.ContainsInvariant("lastday") ?? false;
                var allDays = daysRaw?.ContainsInvariant("all") ?? false;
                var days = daysRaw?.Where((day) =>
                {
                    var result = int.TryParse(day, out int dayOfMonth);
                    // Keeps only real day numbers 1 to 31; "0", "32", negatives and words are
                    // dropped here.
                    return result && dayOfMonth > 0 && dayOfMonth < 32;
                })
                .Select(day => int.Parse(day)).ToList();

                // lastDay is false whenever daysRaw is null, so days is never null when -1 is
                // added as the last-day marker.
                if (lastDay)
                {
                    days.Add(-1);
                }

                // If only the "all" value is specified, we need to add the 31 days
                if (days?.Count == 0 && allDays)
                {
                    var allMonthsDays = Enumerable.Range(1, 31);
                    days.AddRange(allMonthsDays);
                }

                // The set removes duplicates, e.g. "5;5;lastday;40" gives {5, -1}; an empty result
                // is reported as null rather than an empty set.
                return (days?.Count > 0) ? new HashSet<int>(days) : null;
            }
        }

        public WeeksOfMonth? AutoUpdateScheduleWeeksOfMonth
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Same pattern as the months: each "frequency" value set to "1" names a
                // WeeksOfMonth member.
                var weeks = GetMonthlyValues<WeeksOfMonth?>("AutoUpdateDailySchedule.frequency.", (key) => (WeeksOfMonth?)Enum.Parse(typeof(WeeksOfMonth), key));

                // Remove command to update all weeks if there is also other selection
                if (weeks != null &&
                   weeks.Count() > 1 &&
                   weeks.Contains(WeeksOfMonth.All))
                {
                    // "All" is dropped when specific weeks are also chosen.
                    weeks = weeks.Where(week => week != WeeksOfMonth.All);
                }

                WeeksOfMonth? value = null;
                if (weeks != null && weeks.Count() > 0)
                {
                    // Combines the chosen weeks into one flag mask; nulls were already filtered
                    // out upstream.
                    value = weeks.Aggregate((WeeksOfMonth? aggregatedValue, WeeksOfMonth? weeks) =>
                    {
                        if (aggregatedValue != null && weeks != null)
                        {
                            return aggregatedValue | weeks;
                        }
                        else
                        {
                            return null;
                        }
                    });
                }

                return value;
            }
        }

        public DaysOfWeek? AutoUpdateScheduleDaysOfWeek
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Each "dayOfWeek" value set to "1" names a DaysOfWeek member.
                var daysOfWeek = GetMonthlyValues<DaysOfWeek?>("AutoUpdateDailySchedule.dayOfWeek.", (key) => (DaysOfWeek?)Enum.Parse(typeof(DaysOfWeek), key));

                if (daysOfWeek != null &&
                   daysOfWeek.Count() > 1 &&
                   daysOfWeek.Contains(Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.DaysOfWeek.AnyDay))
                {
                    // AnyDay is dropped when specific days are also chosen, leaving only the
                    // explicit days in the mask.
                    daysOfWeek = daysOfWeek.Where(day => day != Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.DaysOfWeek.AnyDay);
                }

                DaysOfWeek? value = null;
                if (daysOfWeek != null && daysOfWeek.Count() > 0)
                {
                    value = daysOfWeek.Aggregate((DaysOfWeek? aggregatedValue, DaysOfWeek? dayOfWeek) =>
                    {
                        if (aggregatedValue != null && dayOfWeek != null)
                        {
                            return aggregatedValue | dayOfWeek;
                        }
                        else
                        {
                            return null;
                        }
                    });
                }

                return value;
            }
        }

        public DateTime AutoUpdateTriggerTime
        {
            get
            {
                // DateTime.MinValue means no valid time is configured, which
                // IsAutoUpdateControlByGP relies on.
                return GetCommercialAdPolicyRegistryDateTimeValueValue("AutoUpdateScheduleTime");
            }
        }

        public bool? DisableRetryIfScheduledIsMissed
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Null when absent or under LDM control, true only for "1".
                return _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "DisableRetryIfScheduledIsMissed")?.ToString().Equals("1");
            }
        }

        /// <summary>
        /// Same tri-state rule as GetEnabledBooleanFromGroupPolicy, plus a null result under LDM
        /// control.
        /// </summary>
        public bool? IsAutoUpdateEnabled
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                bool? ret = null;
                try
                {
                    using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                    {
                        ret = rkPolicyPath?.GetValue(strCommercialAutoUpdateEnabled)?.ToString()?.Equals("1");
                    }
                }
                catch
                {
                    LogUtil.Logger.Warn($"GetIsAutoUpdateEnabled : {ret}");
                }
                return ret;
            }
        }

        public bool? IsTurnOffDockAutoUpdate
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Null when absent or under LDM control, true only for "1".
                return _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateDock")?.ToString().Equals("1");
            }
        }

        /// <summary>
        /// Scheduled update tasks don't run while the policy turns automatic updates off.
        /// </summary>
        public bool IsPolicyDisabled(string scheduleTaskName)
        {
            // Only an explicit non-"1" value disables tasks; a missing value or LDM control gives
            // null, which does not count as disabled.
            return IsAutoUpdateEnabled == false;
        }

        /// <summary>
        /// Returns the raw text of the value, or null when the key or value is missing; the result
        /// is also logged.
        /// </summary>
        private string GetCommercialAdPolicyRegistryStringValue(string valueKey)
        {
            string ret = null;
            try
            {
                using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                {
                    ret = rkPolicyPath?.GetValue(valueKey)?.ToString();
                }
                LogUtil.Logger.Info("ADPolicy registry key: " + valueKey + ", string value: " + ret);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"ADPolicyWrapper - {valueKey}: {e.Message}");
            }
            return ret;
        }

        private uint? GetCommercialAdPolicyRegistryIntValue(string valueKey)
        {
            // Under LDM control only keys beginning with "Defer" are still read, which is why
            // DeferLimit and DeferTime survive it.
            if (EnvironmentManager.Instance.IsControlledByLDM() && !valueKey.StartsWith("Defer"))
            {
                return null;
            }

            uint? ret = null;
            try
            {
                using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                {
                    ret = rkPolicyPath?.GetValueInt(valueKey);
                    // A stored zero is reported as unset rather than as a real value.
                    ret = ret == 0 ? null : ret;
                    if (valueKey == "DeferUpdateEnabled.Limit" && ret != null)
                    {
                        if (ret > 99)
                        {
                            ret = 99;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"ADPolicyAgentWrapper - DeferLimit: {e.Message}");
            }
            return ret;
        }

        /// <summary>
        /// Returns DateTime.MinValue when unset, invalid, unreadable or under LDM control.
        /// </summary>
        private DateTime GetCommercialAdPolicyRegistryDateTimeValueValue(string valueKey)
        {
            DateTime ret = DateTime.MinValue;
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return ret;
            }

            try
            {
                using (RegistryKey rkPolicyPath = GetCommercialAdPolicyRegistry())
                {
                    string value = rkPolicyPath?.GetValue(valueKey)?.ToString();
                    // Accepts 24-hour H:M:S with optional leading zeros, e.g. "7:5:0" or
                    // "23:59:59"; "24:00:00" or "7:05" are rejected and keep MinValue.
                    if (value != null && System.Text.RegularExpressions.Regex.IsMatch(value, @"^((20|21|22|23|[0-1]?\d):[0-5]?\d:[0-5]?\d)$"))
                    {
                        // A time-only string parses onto the current date, so the result is that
                        // time of day on the previous day.
                        ret = DateTime.Parse(value).AddDays(-1);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"ADPolicyAgentWrapper - {valueKey}: {e.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Opens the policy subkey read-only and returns null when it doesn't exist or can't be
        /// opened; callers own the key and dispose it.
        /// </summary>
        private RegistryKey GetCommercialAdPolicyRegistry()
        {
            RegistryKey ret = null;
            try
            {
                ret = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Evritra\Commercial Vantage");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("ADPolicyAgentWrapper- Error - DeferUpdateEnabled: " + e.Message);
            }
            return ret;
        }

        private Dictionary<string, string> GetAllPolicyValues()
        {
            return _RegistryQuery.QueryAll(COMMERCIAL_AD_POLICY_REG_PATH, true);
        }

        /// <summary>
        /// Returns null only when the policy dump is null; otherwise a lazy sequence of converted
        /// entries, possibly empty.
        /// </summary>
        private IEnumerable<T> GetMonthlyValues<T>(string startsWith, Func<string, T> convert)
        {
            Dictionary<string, string> allPolicyValues = GetAllPolicyValues();
            if (allPolicyValues == null)
            {
                return null;
            }

            var months = allPolicyValues
                        .Where(policy => (policy.Key.StartsWith(startsWith) && policy.Value == "1"))
                        .Select(value =>
                        {
                            // Takes the third segment of the value name, e.g.
                            // "AutoUpdateDailySchedule.frequency.X" gives "X"; any further dotted
                            // segments are ignored.
                            var key = value.Key.Split('.')[2];
                            return convert(key);
                        })
                        .Where(month => month != null);

            return months;
        }
    }
}
