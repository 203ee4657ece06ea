/*
 * Decides whether to show a toast about system updates being off, and records when it is shown.
 * ShouldRun chains five checks and stops at the first failure: a valid first-run time, the Vantage
 * log folder, an AD policy value in HKLM, the update schedule fetched over RPC, and a limit of
 * three showings at least 30 days apart. The toast is for when the scheduler is not ON.
 * GetNotifications then builds the notification and stamps the notified date. ShouldRun bumps the
 * showing count while GetNotifications writes the date, so both calls are needed for the limits to
 * track a showing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Contracts.SystemOptimization.SystemUpdate;
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using UsageReminder.Model;
using UsageReminder.Strings;
using UsageReminder.Utilities;

namespace UsageReminder.Services
{
    public class SystemUpdateAgent
    {
        public enum Result
        {
            Success,
            Failure
        };

        private readonly InformationStack _infoStack;

        public SystemUpdateAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
            StringLoader.SetCulture();
        }

        /// <summary>
        /// Stores the current local time, in Constants.DateTimeFormat, under the given key.
        /// IsSettingEnabled parses it back with Convert.ToDateTime.
        /// </summary>
        internal void UpdateRegistry(string systemUpdateNotificationDate)
        {
            SystemUpdateRegistryAgent rAgent = new SystemUpdateRegistryAgent();
            rAgent.SetRegistryValues(systemUpdateNotificationDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }

        /// <summary>
        /// Treats the existence of Constants.VantageLogFolder as the sign that the app has been
        /// launched at least once.
        /// </summary>
        private bool IsVantageFirstLaunched()
        {
            if (Directory.Exists(Constants.VantageLogFolder))
            {
                Logger.Log(Logger.Level.Debug, "Vantage have already launched.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns the same system-update message id. As a side effect it records now as the
        /// last notified date, and the 30-day gap in IsSettingEnabled is measured from this stamp.
        /// </summary>
        internal Notification GetNotifications()
        {
            Notification notification = new Notification();
            var currentDay = DateTime.Now;
            var rAgent = new SystemUpdateRegistryAgent();

            Logger.Log(Logger.Level.Debug, "Add System Update Message.");
            notification.Id = Constants.SystemUpdateDisableMessageID;
            UpdateRegistry(Constants.SystemUpdateNotifiedDate);

            return notification;
        }

        /// <summary>
        /// Reads one value from the HKLM policy subkey; a missing subkey, a missing value or any
        /// exception yields null. The key is closed in finally on every path.
        /// </summary>
        private object GetADKeyValue(string settingName)
        {
            object result = null;
            RegistryKey localmachinekey = null;
            try
            {
                localmachinekey = Registry.LocalMachine.OpenSubKey(Constants.EvritraADRegistrySubKey);

                if (localmachinekey != null)
                {
                    result = localmachinekey.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Debug, "Unable to detect if AD disabled messenger via HKLM. " + ex.Message);
            }
            finally
            {
                if (localmachinekey != null)
                {
                    localmachinekey.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Allows the toast while fewer than 3 showings are counted and the last stamped date is at
        /// least 30 days back, and on success increments the count at once. Example: count "1" with
        /// a date 10 days ago gives 10 &lt; 30, so false with no write. Count "1" with a date 40
        /// days ago gives true and writes "2". Any exception, such as a non-numeric count, is
        /// logged and returns false.
        /// </summary>
        private bool IsSettingEnabled()
        {
            bool isEnable = false;
            int countNumber = 0;
            try
            {
                Logger.Log(Logger.Level.Debug, "Check system update registry value");
                SystemUpdateRegistryAgent rAgent = new SystemUpdateRegistryAgent();
                rAgent.GetRegistry();
                string countStr = rAgent.GetRegistryValue(Constants.SystemUpdateNotifiedCount);
                if (string.IsNullOrEmpty(countStr))
                {
                    countNumber = 0;
                }
                else
                {
                    countNumber = Convert.ToInt32(countStr);
                }
                //show at most 3 times, at least 30 days apart
                if (countNumber < 3)
                {
                    Logger.Log(Logger.Level.Debug, "Never show system update message or notify times is less than 3, check last notify date.");
                    string existingDate = rAgent.GetRegistryValue(Constants.SystemUpdateNotifiedDate);
                    // A missing date is treated as 30 days, so the very first showing passes the
                    // gap check.
                    int existingDays = string.IsNullOrEmpty(existingDate) ? 30 : (DateTime.Now.Date - (Convert.ToDateTime(existingDate).Date)).Days;

                    if (existingDays >= 30)
                    {
                        Logger.Log(Logger.Level.Debug, "Notify date meet requirement, show the message.");
                        isEnable = true;
                        countNumber++;
                        rAgent.SetRegistryValues(Constants.SystemUpdateNotifiedCount, countNumber.ToString());
                    }
                    else
                    {
                        isEnable = false;
                        Logger.Log(Logger.Level.Debug, "Notify date not meet requirement, will not show it.");
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Debug, "Already show 3 times, will not show it.");
                    isEnable = false;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Level.Error, "Get System Update registry value fail, exception " + e.Message);
            }
            return isEnable;
        }

        /// <summary>
        /// Reads the value named Constants.SystemUpdateFeatureID. Only a value whose text is
        /// exactly "0" turns the toast off; a missing key or value leaves it on.
        /// </summary>
        private bool IsADPoliceEnabled(string settingsKey)
        {
            object result = this.GetADKeyValue(Constants.SystemUpdateFeatureID);
            if (result != null && result.ToString().Equals("0"))
            {
                Logger.Log(Logger.Level.Debug, "System Update AD police is disable.");
                return false;
            }
            return true;
        }

        internal bool ShouldRun()
        {
            bool shouldRun = false;
            shouldRun = MachineInfoChecker.IsFirstRunMachineTimeValid();
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check have first run or not.");
                if (!IsVantageFirstLaunched())
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "The user has never launched Vantage, will not show the system update message.");
                }
                else
                {
                    shouldRun = true;
                }
            }

            //Verify AD polices
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check AD police.");

                if (!IsADPoliceEnabled(Constants.SystemUpdateFeatureID))
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "System Update AD police is disable, will not show the system update disable message.");
                }
                else
                {
                    shouldRun = true;
                }
            }

            //Verify System update status
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check Evritra System Update state.");
                // The toast is about updates being off, so an enabled schedule stops it.
                if (IsUpdateScheduleEnable())
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "System update is enable, will not show the system update disable message.");
                }
                else
                {
                    shouldRun = true;
                }
            }

            //Verify show system update message requirement.
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check setting.");
                // Runs last because it writes the incremented count; run any earlier, it would
                // spend a showing even when a later check fails.
                shouldRun = IsSettingEnabled();
            }

            return shouldRun;
        }

        /// <summary>
        /// Starts from a result whose Status is Failure and keeps it if the RPC or the parsing
        /// throws. The reply envelope is parsed as Response, and its Payload string is parsed again
        /// as ScheduleResponse.
        /// </summary>
        private ScheduleResponse GetUpdateSchedule()
        {
            ScheduleResponse schedResult = new ScheduleResponse();
            schedResult.Status = SystemUpdateAgent.Result.Failure.ToString();
            try
            {
                RpcClient rpcISFscheduleClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                UsageReminder.Model.Request rule = new UsageReminder.Model.Request
                {
                    Contract = "SystemOptimization.SystemUpdate",
                    Command = "Get-UpdateSchedule",
                    Payload = null
                };

                string doneRule = rpcISFscheduleClient.MakeRequest(rule.ToJson(), null, null);
                Logger.Log(Logger.Level.Debug, "SystemOptimization.SystemUpdate Get-UpdateSchedule response: " + doneRule);

                schedResult = SerializeUtil.Serialization<ScheduleResponse>.FromJson(Serialization<UsageReminder.Model.Response>.FromJson(doneRule).Payload);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "SystemOptimization.SystemUpdate Get-UpdateSchedule exception: " + ex.Message);
            }
            return schedResult;
        }

        /// <summary>
        /// Only SchedulerAbility is used: true when it is "ON" in any letter case, false when it is
        /// empty, missing or any other value. The other parsed fields are discarded.
        /// </summary>
        private bool IsUpdateScheduleEnable()
        {
            String Frequency = string.Empty;
            String PackageType = string.Empty;
            String DayOfWeek = string.Empty;
            String DayOfMonth = string.Empty;
            String UTCTimeToCheck = string.Empty;
            String SchedulerAbility = string.Empty;
            String RecommendedAutoUpdates = string.Empty;
            String Notify = string.Empty;

            ScheduleResponse schedResult = this.GetUpdateSchedule();
            this.ScheduleInfoParser(schedResult.ScheduleList, out Frequency, out PackageType, out DayOfWeek, out DayOfMonth, out UTCTimeToCheck, out SchedulerAbility, out RecommendedAutoUpdates, out Notify);

            if (!string.IsNullOrEmpty(SchedulerAbility) && SchedulerAbility.ToUpperInvariant().Equals("ON"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every output starts empty, so names absent from the list stay empty. When a name appears
        /// more than once, the last item wins; unknown names are logged and ignored.
        /// </summary>
        private void ScheduleInfoParser(IList<ScheduleItem> ScheduleleItemList, out String Frequency, out String PackageType, out String DayOfWeek, out String DayOfMonth, out String UTCTimeToCheck, out String SchedulerAbility, out String RecommendedAutoUpdates, out String Notify)
        {
            Frequency = string.Empty;
            PackageType = string.Empty;
            DayOfWeek = string.Empty;
            DayOfMonth = string.Empty;
            UTCTimeToCheck = string.Empty;
            SchedulerAbility = string.Empty;
            RecommendedAutoUpdates = string.Empty;
            Notify = string.Empty;

            foreach (var ScheduleleItem in ScheduleleItemList)
            {
                switch (ScheduleleItem.Name)
                {
                    case "Frequency":
                        Frequency = ScheduleleItem.Value;
                        break;
                    case "PackageType":
                        PackageType = ScheduleleItem.Value;
                        break;
                    case "DayOfWeek":
                        DayOfWeek = ScheduleleItem.Value;
                        break;
                    case "DayOfMonth":
                        DayOfMonth = ScheduleleItem.Value;
                        break;
                    case "UTCTimeToCheck":
                        UTCTimeToCheck = ScheduleleItem.Value;
                        break;
                    case "SchedulerAbility":
                        SchedulerAbility = ScheduleleItem.Value;
                        break;
                    case "RecommendedAutoUpdates":
                        RecommendedAutoUpdates = ScheduleleItem.Value;
                        break;
                    case "Notify":
                        Notify = ScheduleleItem.Value;
                        break;
                    default:
                        Logger.Log(Logger.Level.Debug, string.Format("error item.name info {0}", ScheduleleItem.Name));
                        break;
                }
            }
        }
    }
}
