/*
 * Keeps one weekly scheduled task for automatic updates in step with an XML file that mirrors its
 * time, days and switch states. CreateTaskSchedule is the entry point. Under a process-wide lock
 * it either refreshes the existing task's enabled state from the saved XML, or reads and deletes
 * the XML, builds a new trigger, creates the task and writes a fresh XML. It may then rebuild once
 * more for a day-of-week policy reported by the subclass hooks. Trigger times come from the saved
 * XML, the existing task's next run, a random hour from 9 to 17, or an active-hours adjustment.
 * Create picks the subclass.
 */
using Common.tvt_util;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using GarneVel.SystemUpdateAddin.Wrappers;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using TaskScheduler;
using Tvsu.Environment;
using Tvt.Util;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    public abstract class ScheduleUpdateBaseAgent
    {
        /// <summary>
        /// Used both for task-existence lookups under ScheduleTaskPath and as the substring
        /// ScheduleEventRegisted looks for in subscription JSON, so renaming it changes both.
        /// </summary>
        public const String ScheduleWeeklyTaskName = "EvritraSystemUpdateAddin_WeeklyTask";
        public const String ScheduleTaskPath = "\\Evritra\\Vantage\\Schedule";
        /// <summary>
        /// Yields "\Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_WeeklyTask", the path and
        /// name joined with a backslash.
        /// </summary>
        public static String ScheduleTaskFullPath
        {
            get
            {
                return ScheduleTaskPath + "\\" + ScheduleWeeklyTaskName;
            }
        }

        protected readonly ITool_ScheduleWrapper _Tool_Schedule;
        protected readonly IFileWrapper _File;
        protected readonly IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        protected readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;
        protected readonly IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;
        /// <summary>
        /// Every read of this field in this class tests it for null first, so an agent built
        /// without AD policy data still creates tasks.
        /// </summary>
        protected readonly IADPolicyAgentWrapper _ADPolicyAgent;

        public ScheduleUpdateBaseAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader, IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours, IADPolicyAgentWrapper _ADPolicyAgent)
        {
            _Tool_Schedule = tool_Schedule;
            _File = file;
            _ScheduleUpdateXMLReader = scheduleUpdateXMLReader;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _ScheduleUpdateActiveHours = scheduleUpdateActiveHours;
            this._ADPolicyAgent = _ADPolicyAgent;
        }

        protected abstract AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask();

        /// <summary>
        /// A true result forces a rebuild even when the task exists. The out flag then decides
        /// whether the rebuild may reuse the saved time: a true groupPolicyUpdated discards it.
        /// </summary>
        protected abstract bool NeedRecreate(out bool groupPolicyUpdated);

        protected abstract bool UpdateTaskScheduleForOldPolicy();

        protected abstract bool IsExistsMonthOrDayPolicy();

        /// <summary>
        /// Saved XML wins only when both its time and its days are set. Otherwise the day and time
        /// are computed fresh, and active hours are recorded only on that fresh path.
        /// </summary>
        protected virtual ScheduleTrigger GetSchedulerTriggerTime(string triggerTime = null, UpdateScheduleXMLData savedXmlData = null,
            bool recordActiveHour = false)
        {
            ScheduleTrigger scheduleTrigger = null;

            // skip active hour check if saved xml data is valid
            if (savedXmlData != null && savedXmlData.UTCTimeToCheck != null && savedXmlData.DayOfWeekState != null)
            {
                scheduleTrigger = ScheduleTrigger.CreateWeeklyTrigger(
                    savedXmlData.UTCTimeToCheck, "00:00:00", (DaysOfWeek)savedXmlData.DayOfWeekState);
            }
            else
            {
                //first startup
                DayOfWeek dayOfWeek;
                DateTime startTimeDate;

                DefaultGetSchedulerTriggerTime(out dayOfWeek, out startTimeDate);

                // The "s" format renders the time as, for example, "2000-01-01T14:23:05". The
                // fixed year-2000 date carries only the time of day.
                scheduleTrigger = ScheduleTrigger.CreateWeeklyTrigger(startTimeDate.ToString("s"), "00:00:00", dayOfWeek.ToDaysOfWeek());

                if (recordActiveHour)
                {
                    RecordActiveHours();
                }
            }

            return scheduleTrigger;
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so a failed active-hours query never stops task
        /// creation.
        /// </summary>
        private void RecordActiveHours()
        {
            try
            {
                GetWindowsActiveHourSettingResult activeHourResult = _ScheduleUpdateActiveHours.GetActiveHourSetting();
                int start = -1;
                int end = -1;
                if (activeHourResult.Success)
                {
                    start = activeHourResult.ActiveHourStart;
                    end = activeHourResult.ActiveHourEnd;
                }
                // A failed query is stored as "Start:-1;End:-1". A query returning 8 and 17 stores
                // "Start:8;End:17".
                string activeHourString = string.Format("Start:{0};End:{1}", start, end);
                SessionRecord.SetRecord("ActiveHours", activeHourString, new FileWrapper(), new XDocumentWrapper());
                LogUtil.Logger.Info("Active hours recorded: " + activeHourString);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Record active hours exception: " + ex.Message);
            }
        }

        /// <summary>
        /// An AutoUpdateTriggerTime of DateTime.MinValue means the policy set no time. The trigger
        /// then gets a random hour with the current minute and second, on the policy's day.
        /// </summary>
        protected virtual ScheduleTrigger GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {
            var autoUpdateTriggerTime = autoUpdateScheduleDayOfWeek.AutoUpdateTriggerTime;

            if (autoUpdateTriggerTime == DateTime.MinValue)
            {
                Random rd = new Random();
                DateTime now = DateTime.Now;
                // Random.Next excludes its upper bound, so the hour is 9 to 17.
                autoUpdateTriggerTime = new DateTime(2000, 1, 1, rd.Next(9, 18), now.Minute, now.Second);
            }

            var daysOfWeek = autoUpdateScheduleDayOfWeek.DayOfWeek.ToDaysOfWeek();

            return ScheduleTrigger.CreateWeeklyTrigger(autoUpdateTriggerTime.ToString("s"), "00:00:00", daysOfWeek);
        }

        /// <summary>
        /// Mutates xmlData in place. It copies the old schedule switch, forces the recommended
        /// switch off when the schedule is off, and derives the package switches. When either
        /// argument is null it returns true and changes nothing.
        /// </summary>
        protected virtual bool IsTaskEnabled(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData)
        {
            bool isTaskEnabled = true;

            if (xmlData != null && oldXMLData != null)
            {
                xmlData.ScheduleSwitchState = oldXMLData.ScheduleSwitchState;

                if (xmlData.ScheduleSwitchState == ScheduleSwitch.Off)
                {
                    xmlData.RecommendedSwitchState = RecommendedSwitch.Off;
                }
                else
                {
                    xmlData.RecommendedSwitchState = oldXMLData.RecommendedSwitchState;
                }

                isTaskEnabled = xmlData.ScheduleSwitchState == ScheduleSwitch.On;

                ConfigPackageTypeSwitch(oldXMLData, xmlData, isTaskEnabled);
            }

            return isTaskEnabled;
        }

        /// <summary>
        /// When the old data has neither package switch, both new switches are created inactive and
        /// follow the task's enabled state. Otherwise the old switches are carried over and forced
        /// off for a disabled task. Failures are only logged, so IsTaskEnabled still returns its
        /// result.
        /// </summary>
        private void ConfigPackageTypeSwitch(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData, bool isTaskEnabled)
        {
            try
            {
                if (oldXMLData.DriversAndOtherSwitchState == null && oldXMLData.BIOSAndFirmwareSwitchState == null)
                {
                    xmlData.DriversAndOtherSwitchState = new PackageTypeSwitch()
                    {
                        IsSwitchOn = isTaskEnabled,
                        IsSwitchActive = false
                    };
                    xmlData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch()
                    {
                        IsSwitchOn = isTaskEnabled,
                        IsSwitchActive = false
                    };
                }
                else
                {
                    xmlData.DriversAndOtherSwitchState = oldXMLData.DriversAndOtherSwitchState;
                    xmlData.BIOSAndFirmwareSwitchState = oldXMLData.BIOSAndFirmwareSwitchState;

                    if (!isTaskEnabled)
                    {
                        xmlData.DriversAndOtherSwitchState.IsSwitchOn = false;
                        xmlData.BIOSAndFirmwareSwitchState.IsSwitchOn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception when configuring package type switch: {ex.Message}");
            }
        }

        /// <summary>
        /// Read by DefaultGetSchedulerTriggerTime to learn whether the computed hour must move and
        /// to which hour range.
        /// </summary>
        protected virtual ScheduleUpdateActiveHoursResult GetScheduleUpdateActiveHours()
        {
            return _ScheduleUpdateActiveHours.GetChangeSchedulerTime();
        }

        /// <summary>
        /// Returns true on the first subscription named exactly "ScheduleEvent" (case-sensitive)
        /// whose argument JSON contains the weekly task name. It returns false when the
        /// subscription list is null or empty.
        /// </summary>
        public bool ScheduleEventRegisted()
        {
            bool isRegisterd = false;

            var events = EventHelper.GetEventSubscription();
            if (events != null)
            {
                foreach (var subscription in events)
                {
                    if (subscription != null
                        && subscription.Name != null &&
                        subscription.Name.Equals("ScheduleEvent")
                        && subscription.SubscriptionArgsJson != null &&
                        subscription.SubscriptionArgsJson.Contains(ScheduleWeeklyTaskName))
                    {
                        isRegisterd = true;
                        break;
                    }
                }
            }
            return isRegisterd;
        }


        /// <summary>
        /// Static, so it serializes CreateTaskSchedule across all agent instances and both
        /// subclasses in the process.
        /// </summary>
        private static object CreateTaskScheduleLock = new object();
        public void CreateTaskSchedule()
        {
            lock (CreateTaskScheduleLock)
            {
                bool isExists = _Tool_Schedule.IsExists(ScheduleWeeklyTaskName, ScheduleTaskPath);

                bool groupPolicyUpdated;
                bool needRecreate = NeedRecreate(out groupPolicyUpdated);

                // An existing task that needs no rebuild only has its enabled state and XML
                // refreshed. Otherwise the task is rebuilt, keeping the saved time unless a group
                // policy update was reported.
                if (isExists && !needRecreate)
                {
                    UpdateTask();
                }
                else
                {
                    CreateNewTaskSchedule(!groupPolicyUpdated);
                }

                // This second pass runs after the first one has already written the task and XML.
                // When it fires, the rebuild reads back that just-written XML. The plain
                // CreateNewTaskSchedule call here ignores the saved time, because
                // keepScheduledTime defaults to false.
                var autoUpdateScheduleDayOfWeek = AutoUpdateScheduleDayOfWeekTask();
                if (!autoUpdateScheduleDayOfWeek.IsMonthOrDayPolicyWasRunned && UpdateTaskScheduleForOldPolicy() && !IsExistsMonthOrDayPolicy())
                {
                    if (autoUpdateScheduleDayOfWeek.IsAutoUpdateScheduleDayOfWeek)
                    {
                        CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeek);
                    }
                    else
                    {
                        CreateNewTaskSchedule();
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters the schedule event for ConfigScheduleTaskSubscription.WeeklyTaskName, but
        /// only when a task of that name exists under ScheduleTaskPath.
        /// </summary>
        public void DeleteScheduleTaskForLDM()
        {
            if (_Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.WeeklyTaskName, ScheduleTaskPath))
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
            }
        }

        public void DeleteDeferTask()
        {
            if (IsDeferTaskExist())
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.DeferTaskName);
            }
        }

        /// <summary>
        /// Checks the defer task by name under the same folder as the weekly task.
        /// </summary>
        public bool IsDeferTaskExist()
        {
            return _Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.DeferTaskName, ScheduleTaskPath);
        }

        /// <summary>
        /// Picks an hour in [startHour, endHour), or exactly startHour when the two are equal, with
        /// a random minute and second from 0 to 59. For example, 18 and 21 yield 18, 19 or 20.
        /// Random.Next throws ArgumentOutOfRangeException when startHour exceeds endHour.
        /// </summary>
        public void ChangeScheduleTime(int startHour, int endHour, bool addDay)
        {
            Random rd = new Random();

            int finalTimeHour = startHour;
            if (startHour != endHour)
            {
                finalTimeHour = rd.Next(startHour, endHour);
            }
            int minute = rd.Next(0, 60);
            int second = rd.Next(0, 60);

            DateTime startTimeDate = new DateTime(2000, 1, 1, finalTimeHour, minute, second);
            string triggerTime = startTimeDate.ToString("s");

            // With saved XML, the stored days are kept or shifted, and the XML is rewritten with
            // the new time. Without it, only the task is recreated and no XML is written.
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                ScheduleTrigger trigger = GetSchedulerTriggerTime(triggerTime, recordActiveHour: false);
                // Overwrites the time GetSchedulerTriggerTime computed, so only its day choice
                // survives.
                trigger.TriggerTime = startTimeDate;
                var xmlData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                // The stored days are carried over; only a non-Daily schedule is moved on a day,
                // and a non-Daily schedule with no stored day keeps the day picked by
                // GetSchedulerTriggerTime unless a day change is asked for.
                bool isDaily = xmlData.ScheduleFrequencyState == ScheduleFrequency.Daily;
                if (isDaily || xmlData.DayOfWeekState != null || addDay)
                {
                    trigger.DaysOfWeek = xmlData.DayOfWeekState;
                    if (addDay && !isDaily)
                    {
                        // With no stored day, a requested day change lands on Monday.
                        DaysOfWeek dow = DaysOfWeek.Monday;
                        if (xmlData.DayOfWeekState != null)
                        {
                            // The first day of the stored set is moved to the next weekday. For
                            // example, Tuesday becomes Wednesday and Friday becomes Monday. The
                            // result replaces the whole stored set.
                            var dw = ((DaysOfWeek)xmlData.DayOfWeekState).ToDayOfWeek().FirstOrDefault();
                            dow = AddDayOfWeek(dw).ToDaysOfWeek();
                        }
                        xmlData.DayOfWeekState = dow;
                        trigger.DaysOfWeek = xmlData.DayOfWeekState;
                    }
                }
                LogUtil.Logger.Info("Reset schedule task time to " + startTimeDate.ToString("s"));
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(trigger, isEnable: true, changeADTrigger: false, autoRetry: true);
                // Stored as "HH:mm:ss", for example "19:07:42". GetSchedulerTriggerTime later
                // passes this form straight to CreateWeeklyTrigger when it rebuilds from saved
                // XML.
                xmlData.UTCTimeToCheck = startTimeDate.Hour.ToString("00") + ":" +
                                         startTimeDate.Minute.ToString("00") + ":" +
                                         startTimeDate.Second.ToString("00");
                _ScheduleUpdateXMLReader.UpdateXml(xmlData);
            }
            else
            {
                // No saved days exist here, so the day comes from DefaultGetSchedulerTriggerTime,
                // which is the next weekday after today.
                ScheduleTrigger trigger = GetSchedulerTriggerTime(null, recordActiveHour: false);
                trigger.TriggerTime = startTimeDate;
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(trigger, isEnable: true, changeADTrigger: false, autoRetry: true);
            }
        }

        public IRegisteredTask GetWeeklyScheduleTask()
        {
            return _Tool_Schedule.GetAutoUpdateTaskSchedule();
        }

        /// <summary>
        /// The day is the next weekday after today. The time keeps the existing task's next run
        /// hour, minute and second. Failing that, it uses a random hour from 9 to 17 with the
        /// current minute and second. An active-hours change replaces only the hour. For example, a
        /// next run of 14:05:30 moved into 18–21 becomes 18, 19 or 20, at :05:30. ModifiedHourStart
        /// must not exceed ModifiedHourEnd, or Random.Next throws.
        /// </summary>
        protected void DefaultGetSchedulerTriggerTime(out DayOfWeek dayOfWeek, out DateTime startTimeDate)
        {
            var dt = _Tool_Schedule.GetAutoUpdateTask();

            DateTime runScheduleTime = DateTime.Now;
            var day = runScheduleTime.DayOfWeek;
            dayOfWeek = AddDayOfWeek(day);

            Random rd = new Random();
            int finalTimeHour = rd.Next(9, 18);
            int minute = runScheduleTime.Minute;
            int second = runScheduleTime.Second;


            if (dt != null && dt.NextRunTime != DateTime.MinValue)
            {
                finalTimeHour = dt.NextRunTime.Hour;
                minute = dt.NextRunTime.Minute;
                second = dt.NextRunTime.Second;
            }

            var activeHoursResult = GetScheduleUpdateActiveHours();
            if (activeHoursResult.NeedChangeSchedulerTime)
            {
                LogUtil.Logger.Info(string.Format("Compared with Windows active hour setting. Need to skip current schedule task and reset schedule task time, new time between {0} and {1}, change day is {2}",
                    activeHoursResult.ModifiedHourStart, activeHoursResult.ModifiedHourEnd, activeHoursResult.AddDay));
                if (activeHoursResult.ModifiedHourStart == activeHoursResult.ModifiedHourEnd)
                {
                    finalTimeHour = activeHoursResult.ModifiedHourStart;
                }
                else
                {
                    finalTimeHour = rd.Next(activeHoursResult.ModifiedHourStart, activeHoursResult.ModifiedHourEnd);
                }
            }

            startTimeDate = new DateTime(2000, 1, 1, finalTimeHour, minute, second);
        }

        /// <summary>
        /// The old XML is read from the main path, then from the plugin path. The path stays empty
        /// when neither file exists. New XML is built from the live task only when the task carries
        /// the weekly name.
        /// </summary>
        private void UpdateTask()
        {
            string xmlPath = string.Empty;

            string xmlPluginPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                xmlPath = _ScheduleUpdateXMLReader.UpdateScheduleXmlPath;
            }
            else if (_File.Exists(xmlPluginPath))
            {
                xmlPath = xmlPluginPath;
            }

            var oldXMLData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(xmlPath);

            UpdateScheduleXMLData xmlData = null;
            TaskWrapper dt = _Tool_Schedule.GetAutoUpdateTask();

            if (dt != null && dt.Name.Equals(ScheduleWeeklyTaskName))
            {
                xmlData = dt.ToUpdateScheduleXMLData();
                bool isTaskEnable = IsTaskEnabled(oldXMLData, xmlData);

                // The task is toggled only when its enabled state differs from the one derived
                // from the XML switches.
                if (isTaskEnable != dt.Enabled)
                {
                    _ConfigScheduleTaskSubscription.EnableAutoUpdateTaskSchedule(isTaskEnable);
                }
            }

            _ScheduleUpdateXMLReader.UpdateXml(xmlData);
        }

        /// <summary>
        /// The saved XML is read and deleted before the trigger is built, so CreateXML writes the
        /// file anew. The AD trigger change applies only when the policy sets a trigger time.
        /// Auto-retry applies when an AD agent exists and its retry-disable value is not true (null
        /// counts as not disabled).
        /// </summary>
        private void CreateNewTaskSchedule(bool keepScheduledTime = false)
        {
            var xmlData = CheckAndDeleteUpdateScheduleXML();
            ScheduleTrigger trigger = GetSchedulerTriggerTime(savedXmlData: keepScheduledTime ? xmlData : null,
                recordActiveHour: true);
            UpdateScheduleXMLData scheduleXMLData = trigger.ToXMLData();
            bool isTaskEnable = IsTaskEnabled(xmlData, scheduleXMLData);
            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(trigger, isEnable: isTaskEnable,
                changeADTrigger: _ADPolicyAgent != null && _ADPolicyAgent.AutoUpdateTriggerTime != DateTime.MinValue,
                autoRetry: _ADPolicyAgent != null && !_ADPolicyAgent.DisableRetryIfScheduledIsMissed.GetValueOrDefault());
            _ScheduleUpdateXMLReader.CreateXML(scheduleXMLData);
        }

        /// <summary>
        /// Same sequence as CreateNewTaskSchedule, but the day and time come from the day-of-week
        /// policy, never from the saved XML.
        /// </summary>
        private void CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {
            var xmlData = CheckAndDeleteUpdateScheduleXML();
            ScheduleTrigger trigger = GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeek);
            UpdateScheduleXMLData scheduleXMLData = trigger.ToXMLData();
            bool isTaskEnable = IsTaskEnabled(xmlData, scheduleXMLData);
            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(trigger, isEnable: isTaskEnable,
                changeADTrigger: _ADPolicyAgent != null && _ADPolicyAgent.AutoUpdateTriggerTime != DateTime.MinValue,
                autoRetry: _ADPolicyAgent != null && !_ADPolicyAgent.DisableRetryIfScheduledIsMissed.GetValueOrDefault());
            _ScheduleUpdateXMLReader.CreateXML(scheduleXMLData);
        }

        /// <summary>
        /// Always returns a weekday. Friday and Saturday map to Monday. Sunday maps to Monday
        /// through the +1. Monday to Thursday map to the following day.
        /// </summary>
        private DayOfWeek AddDayOfWeek(DayOfWeek dw)
        {
            DayOfWeek newDay;

            if (dw == DayOfWeek.Friday)
            {
                newDay = DayOfWeek.Monday;
            }
            else if (dw == DayOfWeek.Saturday)
            {
                newDay = DayOfWeek.Monday;
            }
            else
            {
                newDay = (DayOfWeek)((int)dw + 1);
            }

            return newDay;
        }

        /// <summary>
        /// Any exception from the read or the delete is ignored. If the read failed, null is
        /// returned, and callers treat that like a first start with no saved schedule.
        /// </summary>
        private UpdateScheduleXMLData CheckAndDeleteUpdateScheduleXML()
        {
            UpdateScheduleXMLData xmlData = null;

            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                LogUtil.Logger.Info("ScheduleFile does exist, ScheduleTask doesn't exist, Use ScheduleFile create ScheduleTask");

                try
                {
                    xmlData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                    _File.Delete(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                LogUtil.Logger.Info("ScheduleFile doesn't exists, ScheduleTask doesn't exists, Random create ScheduleTask  and ScheduleFile");
            }

            return xmlData;
        }

        /// <summary>
        /// All collaborators share one file wrapper, one registry helper and one scheduler wrapper.
        /// </summary>
        public static ScheduleUpdateBaseAgent Create(IEnvironmentUtilitiesWrapper environmentUtilitiesWrapper)
        {
            ScheduleUpdateBaseAgent obj = null;

            var tool_Schedule = new Tool_ScheduleWrapper();
            var file = new FileWrapper();
            var environmentManager = EnvironmentManager.Instance;
            var configScheduleTaskSubscription = new ConfigScheduleTaskSubscription();
            var registryHelper = new RegistryHelper();
            var scheduleUpdateXMLReader = new ScheduleUpdateXML.ScheduleUpdateXMLReader(file, environmentManager, configScheduleTaskSubscription);
            var scheduleUpdateActiveHours = new ScheduleUpdateActiveHours(registryHelper, tool_Schedule);

            // Only the commercial agent gets an AD policy wrapper built from the shared registry
            // helper. The consumer agent is built without one.
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                var aDPolicyAgent = new ADPolicyAgentWrapper(registryHelper);
                obj = new ScheduleUpdateCommercialAgent(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, registryHelper, aDPolicyAgent);
            }
            else
            {
                obj = new ScheduleUpdateConsumerAgent(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours);
            }

            return obj;
        }
    }
}
