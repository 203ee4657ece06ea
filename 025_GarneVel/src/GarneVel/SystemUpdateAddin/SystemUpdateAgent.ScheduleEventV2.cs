/*
 * Runs a scheduled-task event and, when its checks pass, starts a scheduled search, download and
 * install of updates. It also sends a list of package ids the user picked to download and install.
 * OnScheduleEventV2 matches the event name against the weekly, defer, once and pending-once task
 * names from ConfigScheduleTaskSubscription. It deletes one-shot tasks, waits for another running
 * instance to finish, and refreshes the update task list before it picks a path.
 * DownloadAndInstallUpdatesByList builds a request from package ids and passes it to
 * DownloadAndInstallUpdatesAndHandleResult, which the LDM-created defer path also calls.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.Collections;
using System.Threading.Tasks;
using Tvsu.Environment;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Util;
using Tvt.Util;
using Tvt.Util.Enum;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.Defer;
using Tvsu.Engine;


namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Being async void, this returns to its caller at the first await. The try block catches
        /// exceptions so that the end of the method can reset the shared state.
        /// </summary>
        private async void OnScheduleEventV2(string scheduleEventName)
        {
            LogUtil.Logger.Info(string.Format("OnScheduleEvent() Start:{0}", scheduleEventName));
            try
            {
                // Called before any of the exit paths below send a metric.
                SetMetricsPreference();
                // #1967499 Weekly And Defer Schedule Task Should Not Run When LDM Installed 
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant() ||
                    (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant() &&
                    !IsDeferTaskCreatedByLDM()))
                {
                    // Under LDM control, weekly events and defer events whose defer task LDM did
                    // not create stop here. The LDM schedule task, the defer settings and the
                    // defer task are removed, and this return skips the cleanup at the end.
                    if (EnvironmentManager.Instance.IsControlledByLDM())
                    {
                        _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                        return;
                    }
                }

                // When not under LDM control, at least one of the three host applications checked
                // here must be installed. Otherwise the run is reported as not started, the
                // running flag is cleared and the addin is unloaded without reaching the shared
                // cleanup.
                if (!EnvironmentManager.Instance.IsControlledByLDM() && !EnvironmentUtilities.IsVantageInstalled() && !EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsBaiyingInstalled())
                {
                    LogUtil.Logger.Info("OnScheduleEvent: Vantage not installed!");
                    SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: Vantage not installed! error while starting schedule task");
                    Set_IsInstancesRunning(false);
                    UnloadAddin(false);
                    return;
                }

                // The pending-once task is deleted before the instance wait. Its event still
                // refreshes the task list but never enters the search branch below.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant())
                {
                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETE_PENDING_ONCE" });
                }

                // Unlike the other name checks, this comparison is ordinal and case-sensitive.
                // When the flag is set, the three IsFirstTimeScheduler-based arguments passed to
                // SearchAndDownloadInstallUpdates become false.
                if (string.Compare(scheduleEventName, ConfigScheduleTaskSubscription.OnceTaskName) == 0)
                {
                    EnvironmentManager.IsFirstTimeScheduler = true;
                }

                // Polls the shared running flag once a minute, up to five times, so a busy
                // instance delays this event by about five minutes at most. For example, if the
                // flag clears at the second recheck, loopCount is 2 and the run continues.
                bool isInstanceRunning = Get_IsInstancesRunning();
                if (isInstanceRunning)
                {
                    var loopTime = 5;
                    var loopCount = 0;
                    while (isInstanceRunning && loopCount < loopTime)
                    {
                        LogUtil.Logger.Info($"OnScheduleEvent: instances is running! waiting it finished. Attempt: {loopCount}");
                        loopCount++;
                        await System.Threading.Tasks.Task.Delay(60 * 1000);
                        isInstanceRunning = this.Get_IsInstancesRunning();
                    }

                    // This return skips the cleanup at the end, so the running flag stays set.
                    if (isInstanceRunning)
                    {
                        LogUtil.Logger.Info("OnScheduleEvent: instances is still running!");
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: instances is still running! error while starting schedule task");
                        return;
                    }
                    else
                    {
                        LogUtil.Logger.Info("OnScheduleEvent: instances finish running");
                    }
                }

                // Marks the start of a scheduled update. The later exits in the try block reach
                // OnScheduleUpdateStop directly or through the cleanup at the end; the
                // existing-defer-task exit calls OnScheduleEventFinished instead.
                ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                // Defer and once tasks run one time and are deleted before they run. A disabled
                // once task instead updates its task status and stops with the same steps as the
                // end of the method, except CancelKeepAlive, because keep-alive has not been
                // requested yet.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())
                {
                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
                }
                else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.OnceTaskName.ToLowerInvariant())
                {
                    if (IsRunOnceTaskDisabled())
                    {
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: IsRunOnceTaskDisabled returned true!");
                        Set_IsInstancesRunning(false);
                        ConfigScheduleTaskSubscription.UpdateRunOnceScheduledTaskStatus();
                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                        UnloadAddin(false);
                        return;
                    }
                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETEONCE" });
                }

                // Set Trigger Mode
                MetricEventFactory.Constants.Trigger mode = MetricEventFactory.Constants.Trigger.InScheduler;
                // Records that the scheduler started this run, for the metrics sent later.
                MetricEventFactory.LaunchMode = mode.ToString();

                // Matched by CancelKeepAlive in the final cleanup and on the weekly already-ran
                // exit.
                AddinEnvironment.RequestKeepAlive();

                // Check update tasklist in scheduler
                var systemUpdateOptions = GetScheduleUpdateOptions();
                // Refreshes the task list so that the stage read below is current.
                await this.CheckUpdateTasklist(systemUpdateOptions);

                // A defer task created by LDM replays the request saved in DeferralContext. The
                // context is cleared before the awaited install starts.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant() && IsDeferTaskCreatedByLDM())
                {
                    DownloadAndInstallRequest data = DeferralContext.Instance().Data.downloadAndInstallRequest;
                    string appName = data.AppName;
                    string clientId = this.GetClientIdFromAppName(appName);
                    DeferralContext.Instance().Clear();
                    await this.DownloadAndInstallUpdatesAndHandleResult(data, 0, clientId, null, null, true);
                }
                else if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.checking.ToString() &&
                scheduleEventName.ToLowerInvariant() != ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant())
                {

                    // Reached only when the task list stage is checking and the event is not the
                    // pending-once task. The event name chooses the trigger type, and an unmatched
                    // name keeps Unknown.
                    bool supportDefer = this.IsDeferSupported(scheduleEventName);
                    SystemUpdateAgent.TriggerType triggerType = SystemUpdateAgent.TriggerType.Unknown;
                    if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant())
                    {
                        triggerType = SystemUpdateAgent.TriggerType.AutoUpdate;
                        // A weekly run that already happened, or an existing defer task, ends the
                        // weekly event without a search.
                        if (WeeklyTaskHasRun())
                        {
                            LogUtil.Logger.Info("The weekly task has already run");
                            Set_IsInstancesRunning(false);
                            CancelKeepAlive();
                            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                            UnloadAddin(false);
                            return;
                        }
                        else if (_ScheduleUpdateAgent.IsDeferTaskExist())
                        {
                            LogUtil.Logger.Info($"The weekly task will not run because the defer task exists");
                            OnScheduleEventFinished();
                            return;
                        }
                    }
                    else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())
                    {
                        triggerType = SystemUpdateAgent.TriggerType.DeferTask;
                    }
                    else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.OnceTaskName.ToLowerInvariant())
                    {
                        triggerType = SystemUpdateAgent.TriggerType.RunonceTask;
                    }

                    RegistryHelper registryHelper = new RegistryHelper();
                    // Stores the local start time under LastScheduleRunning in the sortable "s"
                    // format, yyyy-MM-ddTHH:mm:ss.
                    registryHelper.WriteValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning", DateTime.Now.ToString("s"));

                    // The last three flags are false on a first-time scheduler run. The second one
                    // also needs DeferUpdateEnabled to be null, which also holds when
                    // _DeferUpdatesAgent is null because of the null-conditional access.
                    await this.SearchAndDownloadInstallUpdates(ExecuteType.ASYNCRONIZED,
                        null,
                        supportDefer,
                        systemUpdateOptions,
                        null,
                        null,
                        !EnvironmentManager.IsFirstTimeScheduler,
                        triggerType,
                        (!EnvironmentManager.IsFirstTimeScheduler && this._DeferUpdatesAgent?.DeferUpdateEnabled == null),
                        !EnvironmentManager.IsFirstTimeScheduler && this._ADPolicyAgentWrapper.DownloadBeforeConfirm);
                }

                systemUpdateOptions = null;
            }
            catch (Exception e)
            {
                // An exception from any step is logged and reported, then control falls through to
                // the cleanup below.
                string errorMessage = string.Format("Exception while handling OnScheduleEvent:  \r\n exception info:{0}", e.ToString());
                LogUtil.Logger.Info(errorMessage);
                SendMetricWhenScheduleTaskDidNotRun($"SUAddin - OnScheduleEvent: General Exception - {errorMessage}");
            }

            // Shared cleanup for normal completion and caught exceptions: clears the running flag,
            // releases keep-alive, marks the schedule stopped and unloads the addin.
            Set_IsInstancesRunning(false);
            CancelKeepAlive();
            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
            UnloadAddin(false);
        }

        /// <summary>
        /// Called when clicked 'Install' from Vantage UI. Will install by the package ids user selected.
        /// </summary>
        public async Task<ThreadStatus> DownloadAndInstallUpdatesByList(string[] updatelist, Config.ConfirmOptions confirmOptions = Config.ConfirmOptions.COF_DEFERRABLE)
        {
            // Stays FINISHED for a null or empty list, when an exception is caught, or when the
            // call returns a null tuple.
            ThreadStatus threadStatus = ThreadStatus.FINISHED;
            try
            {
                if (updatelist != null && updatelist.Length > 0)
                {
                    // Each package id becomes one item with the download-and-install action.
                    // Duplicate ids are kept as given.
                    ArrayList itemlist = new ArrayList();
                    foreach (var packageId in updatelist)
                    {
                        Item task = new Item()
                        {
                            PackageID = packageId,
                            action = DownloadInstallAciton.DownloadAndInstall.ToString()
                        };
                        itemlist.Add(task);
                    }
                    DownloadAndInstallRequest request = new DownloadAndInstallRequest();
                    // ToArray with typeof(Item) produces an Item[], and the as cast gives it the
                    // Item[] type.
                    request.UpdateItem = itemlist.ToArray(typeof(Item)) as Item[];
                    // Unlike the scheduled defer path, which passes null for both and true as the
                    // last flag, this passes the caller's delegate and confirm options with false.
                    // Item2 of the result is the thread status returned.
                    var tuple = await this.DownloadAndInstallUpdatesAndHandleResult(request, 0, null, this.mydelegate, confirmOptions, false);
                    threadStatus = tuple != null ? tuple.Item2 : threadStatus;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"DownloadAndInstallUpdatesByList exception: {e.ToString()}");
            }

            return threadStatus;
        }
    }
}
