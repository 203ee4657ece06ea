/*
 * Turns schedule subscriptions into Windows Task Scheduler tasks that launch
 * ScheduleEventAction.exe with the task name as argument. Register walks a subscription's
 * schedules and calls RegisterScheduleTask for each one. RegisterScheduleTask compares the stored
 * JSON description with the new one to skip unchanged tasks. Otherwise it builds a TaskDefinition
 * from the trigger list and hands it to the helper for registration. Update and DeleteTask act on
 * tasks by name through the same helper, which works in one fixed folder path. All callers share
 * one lazily created instance, so that helper and path are fixed for the process.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Roll;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    public class SchedulerEventSource
    {
        private const string DefaultPath = "\\Evritra\\Vantage\\Schedule";
        private const string DefaultUserId = "NT AUTHORITY\\NetworkService";
        private const string EvritraGroup = "Evritra Group Ltd.";

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// read Instance at the same time.
        /// </summary>
        private static readonly Lazy<SchedulerEventSource> InstanceLazy =
            new Lazy<SchedulerEventSource>(() => new SchedulerEventSource());

        /// <summary>
        /// Resolved once from the application base directory; every registered task runs this
        /// executable with its task name as the only argument.
        /// </summary>
        private static readonly string ScheduleActionPath =
            AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ScheduleEventAction.exe";

        private ISchedulerTaskHelper _schedulerTaskHelper;
        private SchedulerEventSource()
        {
            _schedulerTaskHelper = new SchedulerTaskHelper(DefaultPath);
        }

        public static SchedulerEventSource Instance => InstanceLazy.Value;
        
        #region API

        public void Register(ScheduleSubArgs subArg)
        {
            // A null subscription or a null schedule list is ignored without error.
            if (subArg?.Schedules == null)
            {
                return;
            }

            foreach (var schedule in subArg.Schedules)
            {
                // Each schedule is registered on its own, so an exception in one is logged as a
                // warning and the remaining schedules still get registered.
                try
                {
                    RegisterScheduleTask(schedule);
                }
                catch (Exception e)
                {
                    Logger.Warn(e.Message);
                }
            }
        }

        /// <summary>
        /// Only an existing task is replaced. It is deleted first, so RegisterScheduleTask builds
        /// it fresh instead of matching it as a duplicate; an unknown name yields NotExisted
        /// without creating anything.
        /// </summary>
        public ResultCode Update(ScheduleSubscription task)
        {
            if (_schedulerTaskHelper.Exists(task.TaskName))
            {
                _schedulerTaskHelper.DeleteTask(task.TaskName);
                return RegisterScheduleTask(task);
            }
            else
            {
                return ResultCode.NotExisted;
            }
        }

        public ResultCode RegisterScheduleTask(ScheduleSubscription task)
        {
            if (_schedulerTaskHelper.Exists(task.TaskName))
            {
                // The task description stores the subscription JSON, so an equal string means the
                // schedule is unchanged. Only the action is rewritten, pointing at the current
                // executable path, and Existed is returned.
                if (_schedulerTaskHelper.IsDuplicate(task.TaskName, task.ToIntentedJson()))
                {
                    using (var execAction = new ExecAction(ScheduleActionPath, task.TaskName))
                    {
                        UpdateActionForTask(task.TaskName, execAction);
                    }
                    return ResultCode.Existed;
                }
                else
                {
                    // A task with the same name but different JSON is removed and rebuilt below.
                    _schedulerTaskHelper.DeleteTask(task.TaskName);
                }
            }

            using (TaskDefinition td = TaskService.Instance.NewTask())
            {
                // All triggers of the subscription go into one definition; a type not handled here
                // is logged and skipped, so the task is still created with its other triggers.
                foreach (var tData in task.Triggers)
                {
                    switch (tData.Type)
                    {
                        case ScheduleTypes.Daily:
                            using(var trigger = CreateDailyTrigger(tData))
                            {
                                td.Triggers.Add(trigger);
                            }
                            break;
                        case ScheduleTypes.Weekly:
                            using (var trigger = CreatWeeklyTrigger(tData))
                            {
                                td.Triggers.Add(trigger);
                            }
                            break;
                        case ScheduleTypes.Monthly:
                            using (var trigger = CreatMonthlyTrigger(tData))
                            {
                                td.Triggers.Add(trigger);
                            }
                            break;
                        case ScheduleTypes.MonthlyDOW:
                            using (var trigger = CreatMonthlyDowTrigger(tData))
                            {
                                td.Triggers.Add(trigger);
                            }
                            break;
                        case ScheduleTypes.IdleTrigger:
                            using (var trigger = CreatIdleTriggerTrigger(tData))
                            {
                                td.Triggers.Add(trigger);
                            }
                            break;
                        case ScheduleTypes.CustomEvent:
                            // Custom events are allowed only for task names listed in the cloud
                            // configuration. A missing config at any level counts as not listed,
                            // and the thrown exception stops the task from being created.
                            if (SubscriptionManager.CloudConfig?.EventPumpSettings?.CustomSchedulerEvents?.ContainsKey(task.TaskName) != true)
                            {
                                throw new Exception(task.TaskName + " is not in the whitelist!");
                            }

                            // Setting XmlText loads the whole definition from the supplied XML,
                            // replacing any triggers added before it. Clearing Actions leaves only
                            // the exec action added below, and the settings below are applied on
                            // top of the loaded XML.
                            td.XmlText = tData.Xml;
                            td.Actions.Clear();
                            break;
                        default:
                            Logger.Error($"{tData.Type} not correct");
                            break;
                    }
                }

                // The task runs as Network Service. It won't start on battery power but keeps
                // running if the machine switches to battery, and a missed start runs as soon as
                // possible afterwards.
                td.Principal.UserId = DefaultUserId;
                td.Settings.DisallowStartIfOnBatteries = true;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.StartWhenAvailable = true;
                // This JSON is what IsDuplicate compares against on the next registration of the
                // same task name.
                td.RegistrationInfo.Description = task.ToIntentedJson();
                td.Settings.RunOnlyIfNetworkAvailable = false;
                td.RegistrationInfo.Author = EvritraGroup;

                using (var execAction = new ExecAction(ScheduleActionPath, task.TaskName))
                {
                    td.Actions.Add(execAction);
                }

                return CreateTask(task.TaskName, td);
            }
        }

        /// <summary>
        /// Throws when no task of that name exists in the schedule folder.
        /// </summary>
        public DateTime GetNextRuntime(string taskName)
        {
            return _schedulerTaskHelper.GetNextRunTime(taskName);
        }
        #endregion

        #region internal API

        public ResultCode CreateTask(string taskName, TaskDefinition td)
        {
            return _schedulerTaskHelper.CreateTask(taskName, td);
        }

        /// <summary>
        /// Returns false for a null subscription; otherwise true only if every delete returned
        /// true, which includes an empty schedule list.
        /// </summary>
        public bool DeleteTask(ScheduleSubArgs subscription)
        {
            if (subscription?.Schedules == null)
            {
                return false;
            }
            var result = true;
            foreach (var subScriptionSchedule in subscription.Schedules)
            {
                result &= _schedulerTaskHelper.DeleteTask(subScriptionSchedule.TaskName);
            }

            return result;
        }

        private void UpdateActionForTask(string taskName, ExecAction execActon)
        {
            _schedulerTaskHelper.UpdateActionForTask(taskName, execActon);
        }

        #endregion
        #region Create Trigger

        /// <summary>
        /// DaysIntervals defaults to 1, so a missing value means every day.
        /// </summary>
        private DailyTrigger CreateDailyTrigger(ScheduleTrigger trigger)
        {
            return new DailyTrigger(1)
            {
                StartBoundary = trigger.TriggerTime,
                RandomDelay = trigger.RandomDelay,
                DaysInterval = trigger.DaysIntervals ?? 1
            };
        }

        /// <summary>
        /// With RandomDays set, picks that many distinct days at random from the requested
        /// DaysOfWeek set; for example, Monday|Wednesday|Friday with RandomDays 2 might yield
        /// Monday|Friday. Without it, the requested set, or the enum's Default, is used unchanged.
        /// </summary>
        private WeeklyTrigger CreatWeeklyTrigger(ScheduleTrigger trigger)
        {
            int randomDays = 0;
            var dayOfWeek = trigger.RandomDays ?? 0;
            if (dayOfWeek > 0)
            {
                // Enum.GetValues also returns combined members, so the all-week combination is
                // dropped and each draw adds the days of one remaining member.
                var rawItems = ((DaysOfWeek[])Enum.GetValues(typeof(DaysOfWeek))).Cast<DaysOfWeek>()
                    .Where(item => (item & trigger.DaysOfWeek) == item
                                   && item != (DaysOfWeek.Friday | DaysOfWeek.Monday | DaysOfWeek.Saturday | DaysOfWeek.Sunday | DaysOfWeek.Thursday | DaysOfWeek.Tuesday | DaysOfWeek.Wednesday))
                    .ToList(); // exclude Mon - Sun, case it is the same as everyday

                while ((dayOfWeek--) > 0 && rawItems.Count > 0)
                {
                    using (var rand = new SecuredRandomGenerator())
                    {
                        // Next is max-exclusive, so any remaining item can be drawn; asking for
                        // more days than the set holds gives every day of it.
                        var index = rand.Next(rawItems.Count);
                        randomDays |= (int)rawItems[index];
                        rawItems.RemoveAt(index);
                    }
                }
            }
            else
            {
               randomDays = (int)(trigger.DaysOfWeek ?? DaysOfWeek.Default);
            }
            // The Sunday passed to the constructor is overwritten by DaysOfWeek below, and a
            // missing WeeksIntervals means every week.
            return new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
            {
                StartBoundary = trigger.TriggerTime,
                RandomDelay = trigger.RandomDelay,
                WeeksInterval = trigger.WeeksIntervals ?? 1,
                DaysOfWeek = (DaysOfTheWeek)(short)randomDays
            };
        }

        /// <summary>
        /// A -1 in DaysOfMonth sets RunOnLastDayOfMonth, and only 1 to 31 become day numbers; for
        /// example, [1, 15, -1] runs on the 1st, the 15th and the last day.
        /// </summary>
        private MonthlyTrigger CreatMonthlyTrigger(ScheduleTrigger trigger)
        {
            return new MonthlyTrigger(1)
            {
                StartBoundary = trigger.TriggerTime,
                RandomDelay = trigger.RandomDelay,
                RunOnLastDayOfMonth = trigger.DaysOfMonth.Contains(-1),
                DaysOfMonth = trigger.DaysOfMonth.Where(day => day >= 1 && day <= 31).ToArray(),
                MonthsOfYear = (MonthsOfTheYear)(trigger.MonthsOfYear ?? MonthsOfYear.Default),
            };
        }

        /// <summary>
        /// The constructor's Sunday, all months and first week are replaced by the initializer,
        /// which falls back to each enum's Default when a value is missing.
        /// </summary>
        private MonthlyDOWTrigger CreatMonthlyDowTrigger(ScheduleTrigger trigger)
        {
            return new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek)
            {
                StartBoundary = trigger.TriggerTime,
                RandomDelay = trigger.RandomDelay,
                WeeksOfMonth = (WhichWeek)(trigger.WeeksOfMonth ?? WeeksOfMonth.Default),
                DaysOfWeek = (DaysOfTheWeek)(trigger.DaysOfWeek ?? DaysOfWeek.Default),
                MonthsOfYear = (MonthsOfTheYear)(trigger.MonthsOfYear ?? MonthsOfYear.Default),
            };
        }

        /// <summary>
        /// Only the start boundary is taken from the trigger data; the other idle settings keep the
        /// library's defaults.
        /// </summary>
        private IdleTrigger CreatIdleTriggerTrigger(ScheduleTrigger trigger)
        {
            return new IdleTrigger()
            {
                StartBoundary = trigger.TriggerTime
            };
        }
        #endregion
    }
}
