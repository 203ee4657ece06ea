/*
 * Turns string commands into scheduled-task changes for the system update add-in. Execute
 * upper-cases the first argument, reads any time, day and enabled values from the following
 * entries, and calls one create, delete, enable or disable helper. The create helpers build a
 * ScheduleSubscription with a single trigger and register it through EventHelper. Only when
 * registration returns 0 do they adjust the task's conditions and enabled state through
 * ConfigScheduledTask. The last parsed arguments and the cached data folder live in static fields
 * shared by all instances and callers, and the instance methods route into the same static flow.
 */
using ConfigScheduledTask;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using System;
using System.IO;
using System.Linq;
using Tvt.Util;

namespace GarneVel.SystemUpdateAddin
{
    public class ConfigScheduleTaskSubscription : IConfigScheduleTaskSubscription
    {
        /// <summary>
        /// Each Execute call that carries the matching argument overwrites these, so they hold the
        /// last command's values rather than per-call state.
        /// </summary>
        static string strDate = string.Empty;
        static string strTime = string.Empty;
        static string strEnabled = string.Empty;
        static string strParameter = string.Empty;
        static string appDataFoler = string.Empty;

        public static string WeeklyTaskName = "EvritraSystemUpdateAddin_WeeklyTask";
        public static string DeferTaskName = "EvritraSystemUpdateAddin_DeferTask";
        public static string OnceTaskName = "EvritraSystemUpdateAddin_TVSUUpdateTask_Once";
        public static string PendingUpdateOnceTaskName = "EvritraSystemUpdateAddin_PendingUpdateTask_Once";
        /// <summary>
        /// The full task path,
        /// Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_PendingUpdateTask_Once, is built by a
        /// static initializer. Static initializers run in declaration order, so
        /// PendingUpdateOnceTaskName, declared above, is already set when this one reads it.
        /// </summary>
        public static string PendingUpdateOnceTaskPath = $"Evritra\\Vantage\\Schedule\\{PendingUpdateOnceTaskName}";
        /// <summary>
        /// These are command words matched against the upper-cased first argument. CREATEONCE,
        /// CREATEDEFER, DELETEDEFER and DELETEONCE are matched as literals in Execute instead.
        /// </summary>
        public const string CREATEWEEK = "CREATEWEEK";
        public const string DISABLE = "DISABLE";
        public const string ENABLE = "ENABLE";
        public const string CREATE_PENDING_ONCE = "CREATE_PENDING_ONCE";
        public const string DELETE_PENDING_ONCE = "DELETE_PENDING_ONCE";

        /// <summary>
        /// Interface entry point that delegates to the static Execute, so it shares the same static
        /// state.
        /// </summary>
        public void Run(string[] args)
        {
            Execute(args);
        }

        /// <summary>
        /// The folder is computed once from the machine-wide CommonApplicationData folder and then
        /// cached; a null or empty cache triggers recomputation. The returned path ends with a
        /// backslash.
        /// </summary>
        public static string GetAppDataFolder()
        {
            if (appDataFoler != null && appDataFoler != string.Empty)
            {
                return appDataFoler;
            }

            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            appDataFoler = Path.Combine(commonAppData, @"Evritra\Vantage\AddinData\EvritraSystemUpdateAddin\session\");
            return appDataFoler;
        }

        public static void Execute(string[] args)
        {
            // The session folder is created before any command is dispatched, even for null or
            // unknown arguments.
            if (!Directory.Exists(GetAppDataFolder()))
            {
                Directory.CreateDirectory(GetAppDataFolder());
            }

            if (args != null)
            {
                LogUtil.Logger.Info($"ConfigScheduleTaskSubscription Execute args: {string.Join(", ", args)}");
            }

            if (args != null && args.Length >= 1)
            {
                // ToUpper makes commands case-insensitive, so "createweek" matches CREATEWEEK, and
                // unknown words fall to default and do nothing. Value-taking commands read fixed
                // positions: CREATEWEEK takes time, day and enabled flag from args[1] to args[3],
                // and the once, pending and defer creates take a time from args[1].
                switch (args[0].ToUpper())
                {
                    case CREATEWEEK:
                        strTime = args[1];
                        strDate = args[2];
                        strEnabled = args[3];
                        CreateWeeklyScheduleTask(strTime, strDate, strEnabled);
                        break;
                    case @"CREATEONCE":
                        strTime = args[1];
                        CreateOnceScheduleTask(strTime);
                        break;
                    case CREATE_PENDING_ONCE:
                        strTime = args[1];
                        CreatePendingUpdateOnceScheduleTask(strTime);
                        break;
                    case DELETE_PENDING_ONCE:
                        DeleteScheduleTask(PendingUpdateOnceTaskName);
                        break;
                    case @"CREATEDEFER":
                        strTime = args[1];
                        CreateDeferScheduleTask(strTime);
                        break;
                    case @"DELETEDEFER":
                        DeleteScheduleTask(DeferTaskName);
                        break;
                    case @"DELETEONCE":
                        DeleteScheduleTask(OnceTaskName);
                        break;
                    case DISABLE:
                        DisableScheduler();
                        break;
                    case ENABLE:
                        EnableScheduler();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// ENABLE and DISABLE are forwarded unchanged to ConfigScheduledTask.Execute.
        /// </summary>
        private static void EnableScheduler()
        {
            ConfigScheduledTask.ConfigScheduledTask.Execute(new string[] { ENABLE });
        }

        private static void DisableScheduler()
        {
            ConfigScheduledTask.ConfigScheduledTask.Execute(new string[] { DISABLE });
        }

        /// <summary>
        /// Unregisters by task name, with one default trigger in the subscription. Any exception is
        /// logged at Info level and swallowed, so callers never see a delete failure.
        /// </summary>
        private static void DeleteScheduleTask(string taskName)
        {
            try
            {
                EventHelper.UnRegisterEvent(new ScheduleSubArgs()
                {
                    Schedules = new ScheduleSubscription[] { new ScheduleSubscription() { TaskName = taskName, Triggers = new ScheduleTrigger[] { new ScheduleTrigger() } } }
                });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while handling DeleteScheduleTask:  \r\n exception info:{ex.ToString()}");
            }
        }

        /// <summary>
        /// The defer task uses a daily trigger at strTime. Its conditions are updated only when
        /// RegisterEvent returns 0; a nonzero result is neither acted on nor logged.
        /// </summary>
        private static void CreateDeferScheduleTask(string strTime)
        {
            ScheduleSubscription subscription = new ScheduleSubscription
            {
                TaskName = DeferTaskName,
                Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime) }
            };

            var res = EventHelper.RegisterEvent(subscription);

            if (res == 0)
            {
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions($"Evritra\\Vantage\\Schedule\\{DeferTaskName}", true, true);
            }
        }

        /// <summary>
        /// On successful registration, this records OnceTaskCreated=True under the add-in's
        /// scheduler registry key. It then updates conditions on both the once task and the weekly
        /// task and syncs the run-once state; a nonzero result skips all of these.
        /// </summary>
        private static void CreateOnceScheduleTask(string strTime)
        {
            ScheduleSubscription subscription = new ScheduleSubscription
            {
                TaskName = OnceTaskName,
                Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime) }
            };

            var res = EventHelper.RegisterEvent(subscription);

            if (res == 0)
            {
                RegistryHelper regHelper = new RegistryHelper();
                regHelper.WriteValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", "True");

                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions("Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask_Once", true, true);
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions("Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_WeeklyTask", true, true);

                UpdateRunOnceScheduledTaskStatus();
            }
        }

        private static void CreatePendingUpdateOnceScheduleTask(string strTime)
        {
            ScheduleSubscription subscription = new ScheduleSubscription
            {
                TaskName = PendingUpdateOnceTaskName,
                Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime) }
            };

            // Unlike the other create helpers, this uses the single-argument condition overload.
            if (EventHelper.RegisterEvent(subscription) == 0)
            {
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(PendingUpdateOnceTaskPath);
            }
        }

        /// <summary>
        /// This acts only when IsVantageLEInstalled() is true. It then sends DISABLERUNONCE or
        /// ENABLERUNONCE to ConfigScheduledTask, depending on
        /// SystemUpdateAgent.IsRunOnceTaskDisabled().
        /// </summary>
        public static void UpdateRunOnceScheduledTaskStatus()
        {
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                string[] args;
                if (SystemUpdateAgent.IsRunOnceTaskDisabled())
                {
                    args = new string[] { "DISABLERUNONCE" };
                }
                else
                {
                    args = new string[] { "ENABLERUNONCE" };
                }
                ConfigScheduledTask.ConfigScheduledTask.Execute(args);
            }
        }

        private static void CreateWeeklyScheduleTask(string strTime, string strDate, string strEnabled)
        {
            // Parsing ignores case, so strDate "monday" yields DaysOfWeek.Monday.
            DaysOfWeek days = DaysOfWeek.Monday;
            Enum.TryParse(strDate, true, out days);

            ScheduleSubscription subscription = new ScheduleSubscription
            {
                TaskName = WeeklyTaskName,
                Triggers = new ScheduleTrigger[]
                {
                    ScheduleTrigger.CreateWeeklyTrigger(strTime, "00:00:00", days)
                }
            };

            var registration = EventHelper.RegisterEvent(subscription);

            if (0 == registration)
            {
                // Only the text "false", in any casing, disables the task; "0", "no" or any other
                // value enables it. Both branches then apply the same condition update to the
                // weekly task path.
                if (strEnabled.ToLowerInvariant() == "false")
                {
                    ConfigScheduledTask.ConfigScheduledTask.Execute(new string[] { DISABLE });
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions("Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_WeeklyTask", true, true);
                }
                else
                {
                    ConfigScheduledTask.ConfigScheduledTask.Execute(new string[] { ENABLE });
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions("Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_WeeklyTask", true, true);
                }
            }
            else
            {
                // A nonzero registration code is logged as an error, and no enable, disable or
                // condition change follows.
                LogUtil.Logger.Error("Subscribe schedule event got error:" + registration);
            }
        }

        /// <summary>
        /// Because this goes through Execute, it also ensures the session folder exists and logs
        /// the command.
        /// </summary>
        public void EnableAutoUpdateTaskSchedule(bool isEnabled = true)
        {
            string taskParam = isEnabled ? ENABLE : DISABLE;

            Execute(new string[] { taskParam });
        }

        /// <summary>
        /// Registers the caller's trigger under the weekly task name and returns RegisterEvent's
        /// code, where 0 means success. On success it first sets the enabled state through Execute,
        /// then updates conditions at ScheduleUpdateBaseAgent.ScheduleTaskFullPath, passing
        /// randomDelay90Min and runImmediatelyIfMiss. A nonzero code is logged and returned with no
        /// further change.
        /// </summary>
        public int CreateAutoUpdateTaskSchedule(ScheduleTrigger scheduleTrigger, bool isEnabled, bool randomDelay90Min = false, bool runImmediatelyIfMiss = true)
        {
            int registration = default;

            ScheduleSubscription subscription = new ScheduleSubscription
            {
                TaskName = "EvritraSystemUpdateAddin_WeeklyTask",
                Triggers = new ScheduleTrigger[]
                {
                    scheduleTrigger
                }
            };
            registration = EventHelper.RegisterEvent(subscription);

            if (registration == 0)
            {
                if (isEnabled)
                {
                    EnableAutoUpdateTaskSchedule();
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleUpdateBaseAgent.ScheduleTaskFullPath, true, true, true, randomDelay90Min, runImmediatelyIfMiss);
                }
                else
                {
                    EnableAutoUpdateTaskSchedule(false);
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleUpdateBaseAgent.ScheduleTaskFullPath, true, true, true, randomDelay90Min, runImmediatelyIfMiss);
                }
            }
            else
            {
                LogUtil.Logger.Error("Subscribe schedule event got error:" + registration);
            }

            return registration;
        }
    }
}
