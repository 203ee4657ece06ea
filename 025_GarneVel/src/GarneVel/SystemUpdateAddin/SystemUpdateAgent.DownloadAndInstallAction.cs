/*
 * Runs the agent's download-and-install flow. DownloadAndInstallActionForSchedulerUpdate picks
 * package IDs from a check result according to the execute type and passes them to
 * DownloadAndInstallAction. DownloadAndInstallAction installs them either as one batch with
 * confirm options, or in two passes with a prompt before the restart-type packages.
 * DownloadAndInstallUpdatesAndHandleResult runs a single install request and compares each
 * package's result with its reboot type to decide whether a reboot is needed. It may then show a
 * countdown notification on an unawaited background task before starting the reboot. The methods
 * share agent state, mainly _triggerType, IsCheckingOrInstalling and _isDelayedRestartRunning.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Path = System.IO.Path;
using System.Windows.Forms;
using System.Windows;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using ScheduleUpdateXML = GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Beans;
using Tvsu.Util;
using Tvt.DataProcessor;
using System.Linq;
using Tvt.Util.Enum;
using Tvt.Utils;
using Task = System.Threading.Tasks.Task;
using RebootType = Tvt.XmlPackageProcessor.RebootType;
using Tvsu.Logic;
using Tvsu.Utility;
using Tvsu.Sdk;
using Tvsu.Environment;
using GarneVel.SystemUpdateAddin.Cmd;
using Tvt.TxLib;
using Tvsu.Engine;
using Tvsu.Util.Telemetry;
using Evritra.VantageService.Utilities.deps.Microsoft.Extensions.DependencyInjection;
using Evritra.VantageService.Utilities;
using System.Runtime.CompilerServices;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Installs a list of package IDs in two passes. It first installs the updates that can go
        /// without asking the user, then prompts before the ones that need a restart or shutdown.
        /// Any exception is logged and swallowed, so callers never see a failure.
        /// IsCheckingOrInstalling is cleared on the normal exit path after the try block,
        /// and also on the early return taken after a cancelled first pass.
        /// </summary>
        public async Task DownloadAndInstallAction(string[] updatelist, bool supportDefer, bool cleanDeferTask, Action<SystemUpdateOptions>[] systemUpdateOptions, bool supportLater = false, TriggerType triggerType = TriggerType.Unknown, bool autoClose = false, bool downloadBeforeConfirm = false)
        {
            try
            {
                // Only a known trigger type replaces the stored one. A call made with Unknown
                // keeps whatever _triggerType is already set, and its finally block leaves that
                // value alone too.
                if (triggerType != TriggerType.Unknown)
                {
                    _triggerType = triggerType;
                }

                LogUtil.Logger.Info($"Starting DownloadAndInstallAction supportDefer: {supportDefer}, supportLater: {supportLater}, autoClose: {autoClose}");

                // Merges the caller's option configurators into one options object. Only
                // CancelScheduledDownloadAndInstallHandler is read from it below, both for the
                // batch confirm options and when a prompt is not accepted.
                var options = SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions);

                // These flags and normalUpdates start empty and are filled through the ref
                // parameters of the split call below.
                bool containsMsECriticalPackage = false;
                bool containsRebootRequiredPackage = false;
                bool needsDetect = false;
                string[] normalUpdates = null;
                // SeparateListByRebootType returns an ID-keyed map of the available updates.
                // Through its ref parameter it also returns the subset that can be installed
                // without the restart prompt. needsDetect decides whether the restart-delayed
                // dialog is offered later.
                var AvailableupdateList = SeparateListByRebootType(updatelist, ref normalUpdates, ref needsDetect, ref containsMsECriticalPackage, ref containsRebootRequiredPackage);

                // The disk space check runs on the full requested list before either install path,
                // so the batch path and the two-pass path both go through it.
                CheckAndHandleDiskSpaceBeforeDownload(updatelist, AvailableupdateList);

                string[] remainpackage = null;
                // With downloadBeforeConfirm the two-pass flow and its dialogs are skipped. One
                // batch is handed to DownloadAndInstallUpdatesByList together with ConfirmOptions
                // instead.
                if (downloadBeforeConfirm)
                {
                    // Keeps every requested ID whose reboot type is neither Force nor
                    // Forcedshutdown, in request order. For example, A (Delayed), B (Force) and C
                    // (Forcedshutdown) yields just A.
                    var updatesRebootDelayed = updatelist.Where(s => AvailableupdateList[s].Package.Reboot.Type != RebootType.Force && AvailableupdateList[s].Package.Reboot.Type != RebootType.Forcedshutdown).ToArray();
                    // ShowRebootDelayed uses the same condition as the dialog path below, minus
                    // the NoReboot check. DetectDND is true unless the run came from SUHelper,
                    // PendingTask or RunonceTask. AvailableUpdateList is left null.
                    var confirmOptions = new ConfirmOptions
                    {
                        SupportDefer = supportDefer,
                        SupportLater = supportLater,
                        AutoClose = autoClose,
                        ShowRebootDelayed = needsDetect && IsVantageSupportRebootDelayed(),
                        AvailableUpdateList = null,
                        AppName = UpateTaskListDataBase.Instance.GetUpdateTaskAppName(),
                        DetectDND = _triggerType != TriggerType.SUHelper && _triggerType != TriggerType.PendingTask && _triggerType != TriggerType.RunonceTask,
                        CancelScheduleUpdateHandler = options.CancelScheduledDownloadAndInstallHandler
                    };

                    // The returned status is awaited but not branched on, and remainpackage stays
                    // null. Control goes straight to the finally block and the flag reset after
                    // it.
                    await DownloadAndInstallUpdatesByList(updatesRebootDelayed, confirmOptions);

                }
                else
                {
                    // Holds the status of the first pass. It keeps its zero default when
                    // normalUpdates is null or empty.
                    ThreadStatus ts = 0;
                    if (normalUpdates != null && normalUpdates.Length > 0)
                    {
                        LogUtil.Logger.Info($"Start to download and install normal updates");
                        // First pass: the restart-free subset, passed with null confirm options,
                        // unlike the batch path.
                        ts = await DownloadAndInstallUpdatesByList(normalUpdates, null);
                    }

                    // If the user cancelled during the first pass, the method returns without
                    // prompting for the restart-type updates. That return resets
                    // IsCheckingOrInstalling itself before leaving.
                    if (ts != ThreadStatus.BeignCancelled)
                    {
                        // Collects, in original request order, every ID not installed in the first
                        // pass. A request of A, B, C with normalUpdates = {A} gives remainpackage
                        // = B, C.
                        List<string> remainingUpdates = new List<string>();
                        foreach (var package in updatelist)
                        {
                            // normalUpdates is assumed non-null here. The length check above
                            // guards only the first install, not this lookup, so a null would
                            // throw and be caught by the outer handler.
                            if (!normalUpdates.Contains(package))
                            {
                                remainingUpdates.Add(package);
                            }
                        }
                        remainpackage = remainingUpdates.ToArray();
                        // Stays UnExpected if neither branch below runs, that is, when the delayed
                        // dialog does not apply and no IDs remain. In that case nothing more is
                        // done.
                        SUMessageBox.Win32DialogResult result = SUMessageBox.Win32DialogResult.UnExpected;
                        // The restart-delayed dialog needs NoReboot off, needsDetect reported by
                        // the split, and IsVantageSupportRebootDelayed true. This branch runs even
                        // when remainpackage is empty. Otherwise the next branch prompts, but only
                        // if IDs remain.
                        if (!this.NoReboot && needsDetect && IsVantageSupportRebootDelayed())
                        {

                            // The argument after the app name is the same DND rule as in the batch
                            // path: true unless the trigger is SUHelper, PendingTask or
                            // RunonceTask.
                            result = IsContinueAfterPopNotifyMessageBox(remainpackage, AvailableupdateList, supportDefer, UpateTaskListDataBase.Instance.GetUpdateTaskAppName(), _triggerType != TriggerType.SUHelper && _triggerType != TriggerType.PendingTask && _triggerType != TriggerType.RunonceTask, supportLater, autoClose, true);

                            // The metric is sent for every dialog outcome, including cancels and
                            // timeouts, before any branching on the result.
                            SendMetricClickRebootNotification(result, supportLater);

                            if (result == SUMessageBox.Win32DialogResult.OK_YES)
                            {
                                // Accepting clears pending defers in two places: the in-memory
                                // defer agent, if one exists, and the scheduled defer task through
                                // the DELETEDEFER command.
                                if (supportDefer)
                                {
                                    _DeferUpdatesAgent?.Clear();
                                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
                                }

                                // Filtering happens only after acceptance and may return null or
                                // fewer IDs. The emptiness check before installing covers both
                                // cases.
                                remainpackage = FilterRebootDelayedPackageIfNoACadapter(remainpackage, AvailableupdateList);

                                // When the task database asks for it, the status view is opened
                                // with a fixed parameter before the install starts.
                                if (UpateTaskListDataBase.Instance.GetIsLaunchVantage() )
                                {
                                    LaunchVantageWithParameter("evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus");
                                }

                                if (remainpackage != null && remainpackage.Length > 0)
                                {
                                    await DownloadAndInstallUpdatesByList(remainpackage, null);
                                }
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Later)
                            {
                                LogUtil.Logger.Info($"User selected Later");

                                // An explicit Later creates a defer task when deferring is
                                // supported, and a plain later task otherwise.
                                if (supportDefer)
                                {
                                    CreateDeferTask(true);
                                }
                                else
                                {
                                    CreateLaterTask();
                                }
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Timeout_Later)
                            {
                                LogUtil.Logger.Info($"Dialog auto closed with Later selected");

                                // A dialog that closed itself on Later always gets a plain later
                                // task, even when supportDefer is true, unlike an explicit Later.
                                CreateLaterTask();
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Timeout_Cancel)
                            {
                                // A timed-out cancel only logs here. The shared non-acceptance
                                // block below still runs the cancel handler and removes the IDs.
                                LogUtil.Logger.Info($"Dialog auto closed with Cancel selected");
                            }
                            else
                            {
                                // This branch takes an explicit cancel, CanceledForDND, UnExpected
                                // and any other result value. Only CanceledForDND gets the extra
                                // handling below.
                                LogUtil.Logger.Info($"User cancelled installation");
                                if (result == SUMessageBox.Win32DialogResult.CanceledForDND)
                                {
                                    LogUtil.Logger.Info("Update cancelled as notifications are not allowed.");
                                    NewMetricCollection.UpdateCanceledInDNDMode();
                                    // After a DND cancel, only a run started by the defer task
                                    // reschedules through a later task. Runs from other triggers
                                    // just drop the updates.
                                    if (_triggerType == TriggerType.DeferTask)
                                    {
                                        CreateLaterTask();
                                    }
                                    // The phase and sub-phase are set before the per-package
                                    // entries, so each failure below is logged under
                                    // WaitingInstall_CancelPlannedInterface.
                                    KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.WaitingInstall);
                                    KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.WaitingInstall_CancelPlannedInterface);
                                    Dictionary<string, Update> id_UpdateMap = new Dictionary<string, Update>();
                                    Dictionary<Update, string> update_PlugInFolderMap = new Dictionary<Update, string>();
                                    // Loads the plugin database into an ID-to-update map.
                                    // Remaining IDs absent from it are skipped, so only known
                                    // packages get a failure entry.
                                    PluginDataBase.Instance.GetPluginDataBase(ref id_UpdateMap, ref update_PlugInFolderMap);
                                    var failList = new List<Update>();
                                    foreach (var packageID in remainpackage)
                                    {
                                        if (id_UpdateMap.ContainsKey(packageID))
                                        {
                                            failList.Add(id_UpdateMap[packageID]);
                                        }
                                    }

                                    foreach (var update in failList)
                                    {
                                        // Each entry is attributed by first making the package
                                        // current, then logging the failure against it.
                                        KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                        KeyProcessLogger.Instance.LogFailInfo("The update was canceled because the OS is in Do Not Disturb mode.", null);
                                    }
                                }
                            }

                            // Any outcome other than acceptance runs this block, including Later
                            // and both timeouts. It calls the caller's cancel handler if one is
                            // set, removes the remaining IDs from the update task list, and then
                            // calls CheckAndNotify.
                            if (result != SUMessageBox.Win32DialogResult.OK_YES)
                            {
                                if (options.CancelScheduledDownloadAndInstallHandler != null)
                                {
                                    options.CancelScheduledDownloadAndInstallHandler();
                                }
                                // remainpackage is still unfiltered here, because filtering only
                                // happens after acceptance.
                                UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(remainpackage);
                                UpateTaskListDataBase.Instance.CheckAndNotify();
                            }
                        }
                        else if (remainpackage != null && remainpackage.Length > 0)
                        {
                            // Reached only when the delayed dialog does not apply. It prompts for
                            // the remaining restart-type IDs with the same arguments as above.
                            LogUtil.Logger.Info($"Start to download and install force reboot or force shutdown updates");

                            result = IsContinueAfterPopNotifyMessageBox(remainpackage, AvailableupdateList, supportDefer, UpateTaskListDataBase.Instance.GetUpdateTaskAppName(), _triggerType != TriggerType.SUHelper && _triggerType != TriggerType.PendingTask && _triggerType != TriggerType.RunonceTask, supportLater, autoClose, true);

                            SendMetricClickRebootNotification(result, supportLater);

                            if (result == SUMessageBox.Win32DialogResult.OK_YES)
                            {
                                // Unlike the delayed branch, acceptance here only clears the
                                // in-memory defer agent, with no DELETEDEFER command. The
                                // remaining IDs are installed without filtering and without
                                // opening the status view.
                                if (supportDefer)
                                {
                                    _DeferUpdatesAgent?.Clear();
                                }

                                await DownloadAndInstallUpdatesByList(remainpackage, null);
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Later)
                            {
                                LogUtil.Logger.Info($"User selected Later");

                                // Later handling is the same as in the delayed branch: a defer
                                // task when deferring is supported, a later task otherwise.
                                if (supportDefer)
                                {
                                    CreateDeferTask(true);
                                }
                                else
                                {
                                    CreateLaterTask();
                                }
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Timeout_Later)
                            {
                                LogUtil.Logger.Info($"Dialog auto closed with Later selected");

                                // As above, a timed-out Later always gets a plain later task
                                // regardless of supportDefer.
                                CreateLaterTask();
                            }
                            else if (result == SUMessageBox.Win32DialogResult.Timeout_Cancel)
                            {
                                LogUtil.Logger.Info($"Dialog auto closed with Cancel selected");
                            }
                            else
                            {
                                LogUtil.Logger.Info($"User cancelled installation");
                                if (result == SUMessageBox.Win32DialogResult.CanceledForDND)
                                {
                                    LogUtil.Logger.Info("Update cancelled as notifications are not allowed.");
                                    NewMetricCollection.UpdateCanceledInDNDMode();
                                    // The DND cancel handling mirrors the delayed branch: it
                                    // reschedules only for a defer-task trigger, then logs a
                                    // failure for each known remaining package.
                                    if (_triggerType == TriggerType.DeferTask)
                                    {
                                        CreateLaterTask();
                                    }
                                    KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.WaitingInstall);
                                    KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.WaitingInstall_CancelPlannedInterface);
                                    Dictionary<string, Update> id_UpdateMap = new Dictionary<string, Update>();
                                    Dictionary<Update, string> update_PlugInFolderMap = new Dictionary<Update, string>();
                                    PluginDataBase.Instance.GetPluginDataBase(ref id_UpdateMap, ref update_PlugInFolderMap);
                                    var failList = new List<Update>();
                                    foreach (var packageID in remainpackage)
                                    {
                                        if (id_UpdateMap.ContainsKey(packageID))
                                        {
                                            failList.Add(id_UpdateMap[packageID]);
                                        }
                                    }

                                    foreach (var update in failList)
                                    {
                                        KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                        KeyProcessLogger.Instance.LogFailInfo("The update was canceled because the OS is in Do Not Disturb mode.", null);
                                    }
                                }
                            }

                            // As in the delayed branch, every outcome except acceptance cancels
                            // through the handler and removes the remaining IDs from the task
                            // list.
                            if (result != SUMessageBox.Win32DialogResult.OK_YES)
                            {
                                if (options.CancelScheduledDownloadAndInstallHandler != null)
                                {
                                    options.CancelScheduledDownloadAndInstallHandler();
                                }
                                UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(remainpackage);
                                UpateTaskListDataBase.Instance.CheckAndNotify();
                            }
                        }
                    }
                    else
                    {
                        IsCheckingOrInstalling = false;
                        return;
                    }
                }
            }
            catch (Exception err)
            {
                // Only the message is logged. Execution then continues through finally to the
                // reset below, so a caught exception also clears IsCheckingOrInstalling.
                LogUtil.Logger.Info("DownloadAndInstallAction exception: " + err.Message.ToString());
            }
            finally
            {
                // Restores Unknown only when this call set the trigger type itself, so a call made
                // with Unknown does not wipe a value set elsewhere.
                if (triggerType != TriggerType.Unknown)
                {
                    _triggerType = TriggerType.Unknown;
                }
            }

            // Reached after a normal finish and after a caught exception, but not after the early
            // return taken on a cancelled first pass.
            IsCheckingOrInstalling = false;
        }

        /// <summary>
        /// Builds a package list from a check result according to executeType and runs
        /// DownloadAndInstallAction on it. cleanDeferTask is true only for Update_Automaically, and
        /// no trigger type is passed, so the stored one stays in effect. If nothing is installed,
        /// the result is stored and the task stage is set to Idle, unless the system is suspending.
        /// </summary>
        public async Task DownloadAndInstallActionForSchedulerUpdate(bool supportDefer, Tvt.Util.Enum.ExecuteType executeType, AutoUpdateRequest autoUpdateRequest, UpdateInformationResponse result, Action<SystemUpdateOptions>[] systemUpdateOptions, bool supportLater = false, bool autoClose = false, bool downloadBeforeConfirm = false)
        {
            // Becomes true only when DownloadAndInstallAction is actually called. Every other
            // path, including an ordering step that returns nothing, ends in the store-and-Idle
            // step below.
            bool isUpdateNeeded = false;

            if (result.UpdateInfo != null && result.UpdateInfo.Length > 0)
            {
                ArrayList packageIDArray = new ArrayList();
                foreach (var info in result.UpdateInfo)
                {
                    // Automatic updates take every package in the result unfiltered.
                    if (executeType == Tvt.Util.Enum.ExecuteType.Update_Automaically)
                    {
                        packageIDArray.Add(info.PackageID);
                    }
                    else if (executeType == Tvt.Util.Enum.ExecuteType.Scheduler)
                    {
                        // These defaults are overwritten through the ref parameters when the
                        // scheduler settings are read. They are rebuilt for each update info, so
                        // the settings are read once per package.
                        ScheduleUpdateXML.SchedulePackageType scheduleSystemUpdateType = ScheduleUpdateXML.SchedulePackageType.All;
                        string scheduledSystemUpdateType = scheduleSystemUpdateType.ToString();

                        ScheduleUpdateXML.RecommendedSwitch scheduleRecommendedUpdatesOnly = ScheduleUpdateXML.RecommendedSwitch.Off;
                        string scheduleRecommendedUpdatesOnlyStr = scheduleRecommendedUpdatesOnly.ToString();

                        Dictionary<string, ScheduleUpdateXML.PackageTypeSwitch> scheduleUpdateTyoe = new Dictionary<string, ScheduleUpdateXML.PackageTypeSwitch>();

                        // Only when a scheduler run is needed does
                        // CheckPackageTypeListForAutoUpdate decide whether to add this info's ID
                        // to packageIDArray. Otherwise the package is skipped.
                        if (SuSdk.Instance.IsNeedSchedulerAndGetSchedulerInfo(ref scheduledSystemUpdateType, ref scheduleRecommendedUpdatesOnlyStr, scheduleUpdateTyoe, UpateTaskListDataBase.Instance.IsFirstTimeScheduler()))
                        {
                            SuSdk.CheckPackageTypeListForAutoUpdate(scheduledSystemUpdateType, scheduleRecommendedUpdatesOnlyStr, scheduleUpdateTyoe, packageIDArray, info);
                        }

                    }
                    else if (executeType == Tvt.Util.Enum.ExecuteType.Advanced_Scheduler)
                    {
                        // Advanced scheduling keeps only packages that match the request. Execute
                        // types not handled here add nothing, which leads to the no-update branch.
                        if (info.IsRequestedPackage(autoUpdateRequest))
                        {
                            packageIDArray.Add(info.PackageID);
                        }
                    }
                }

                if (packageIDArray.Count > 0)
                {
                    // The ordering step may return null or an empty list, which is treated the
                    // same as nothing to install.
                    string[] packageIDList = OrderBeforeSchedulerDownloadAndInstall(packageIDArray, executeType);
                    if (packageIDList != null && packageIDList.Length > 0)
                    {
                        isUpdateNeeded = true;
                        LogUtil.Logger.Info($"start to download and install updates");

                        await DownloadAndInstallAction(packageIDList, supportDefer, executeType == Tvt.Util.Enum.ExecuteType.Update_Automaically, systemUpdateOptions, supportLater, autoClose: autoClose, downloadBeforeConfirm: downloadBeforeConfirm);
                    }
                }
                else
                {
                    // Rewrites the caller's result object in place. Status becomes the numeric
                    // NoUpdateAvailable code as decimal text and UpdateInfo is cleared, and the
                    // Idle step below then stores exactly that.
                    result.Status = Convert.ToUInt32(ResultStatus.NoUpdateAvailable).ToString();
                    result.UpdateInfo = null;
                }
            }

            // When UpdateInfo was null or empty, the result is stored unchanged.
            if (!isUpdateNeeded)
            {
                // During suspend the stored result and the task stage are both left as they were.
                if (!EnvironmentManager.Instance.IsSystemSuspend)
                {
                    CheckForUpdatesResult tmpResult = new CheckForUpdatesResult();
                    tmpResult.Status = result.Status;
                    tmpResult.UpdateInfo = result.UpdateInfo;

                    UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(tmpResult);
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.Idle);
                }
                else
                {
                    LogUtil.Logger.Info($"no need to change the status to idle because system is suspending");
                }
            }
            LogUtil.Logger.Info($"end to download and install updates");
        }

        /// <summary>
        /// Runs one install request, then derives from each package's result and reboot type
        /// whether a reboot is needed. If so, it shows a countdown notification on an unawaited
        /// task and then triggers the reboot. Returns the install's tuple with RebootNeeded
        /// overwritten. The tuple is null if the install call throws.
        /// </summary>
        public async System.Threading.Tasks.Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdatesAndHandleResult(DownloadAndInstallRequest requestXml, uint sessionId, string clientId, Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, ConfirmOptions confirmOptions, bool isForContract = false)
        {
            Tuple<DownloadAndInstallResponse, ThreadStatus> updateResult = null;
            bool needReboot = false;
            try
            {
                // Set before installing. This method sets the flag but never clears it.
                IsCheckingOrInstalling = true;

                updateResult = await SystemUpdate_DownloadAndInstallUpdates(requestXml, sessionId, clientId, intermediateResponseFunction, confirmOptions);
                var xml = updateResult.Item1;
                // With no result items, needReboot stays false and RebootNeeded keeps the value
                // the install returned.
                if (xml.UpdateResultItem != null && xml.UpdateResultItem.Length != 0)
                {
                    Dictionary<string, Update> id_UpdateMap = new Dictionary<string, Update>();
                    Dictionary<Update, string> update_PlugInFolderMap = new Dictionary<Update, string>();
                    PluginDataBase.Instance.GetPluginDataBase(ref id_UpdateMap, ref update_PlugInFolderMap);

                    bool isFailBecauseNotifyNotAllowed = false;
                    bool isForceShutdown = false;
                    bool isInterim = false;

                    bool needForceReboot = false;

                    // The success marker differs depending on whether the real-result display is
                    // supported. Comparing against the wrong form would make every package look
                    // unsuccessful. All checks below, including Forceshutdownall, use this form.
                    string success_state = EnvironmentManager.Instance.IsShowRealResultSupported ? UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.IsSucceeded.ToString()) : DownloadInstallResult.Success.ToString();

                    // Each successful package sets one flag by its reboot type: Forcedshutdown
                    // sets isFailBecauseNotifyNotAllowed, Force or Delayed sets isInterim, and
                    // Forceshutdownall sets isForceShutdown. Failed packages and other types set
                    // nothing.
                    foreach (var update in xml.UpdateResultItem)
                    {
                        // The indexer throws KeyNotFoundException for an ID missing from the
                        // plugin database. The catch below then logs it and the whole reboot
                        // handling is skipped.
                        Update updateInfo = id_UpdateMap[update.PackageID];
                        if (updateInfo.Package.Reboot.Type == RebootType.Forcedshutdown && update.actionResult == success_state)
                        {
                            isFailBecauseNotifyNotAllowed = true;
                            continue;
                        }

                        if (updateInfo.Package.Reboot.Type == RebootType.Force ||
                            updateInfo.Package.Reboot.Type == RebootType.Delayed)
                        {
                            if (update.actionResult == success_state)
                            {
                                isInterim = true;
                                continue;
                            }
                        }

                        if (updateInfo.Package.Reboot.Type == RebootType.Forceshutdownall)
                        {
                            if (update.actionResult == success_state)
                            {
                                isForceShutdown = true;
                            }
                        }
                    }

                    // Example: a successful Forcedshutdown plus a successful Delayed package with
                    // xml.RebootNeeded false gives false. With RebootNeeded true it gives true,
                    // and with the Forcedshutdown package alone it gives true. Without a
                    // successful Forcedshutdown package it is false.
                    needReboot = isFailBecauseNotifyNotAllowed && (!isInterim || (isInterim && xml.RebootNeeded));
                    // True if any of the three flags is set, so one successful Delayed package is
                    // enough. The value replaces the response's RebootNeeded and is also passed to
                    // SetRebootNeeded.
                    needForceReboot = isFailBecauseNotifyNotAllowed || isInterim || isForceShutdown;

                    updateResult.Item1.RebootNeeded = needForceReboot;

                    SetRebootNeeded(needForceReboot);
                }

                // The countdown runs only with NoReboot off and needReboot true. Its task is not
                // awaited, so this method returns while the notification may still be open.
                if (!NoReboot && needReboot)
                {
                    // This flag keeps the session-watch thread below polling. It is cleared once
                    // the dialog closes.
                    _isDelayedRestartRunning = true;

                    // The trigger type is captured now, because the stored field can change after
                    // this method returns while the background task is still running.
                    var detectTriggerType = _triggerType;

                    // The default of 5 is replaced only when the policy enables the delay and also
                    // supplies a time.
                    uint delayTime = 5;

                    //override value
                    if (_ADPolicyAgentWrapper.RebootDeleyEnabled == true)
                    {
                        if (_ADPolicyAgentWrapper.RebootDeleyTime != null)
                        {
                            delayTime = (uint)_ADPolicyAgentWrapper.RebootDeleyTime;
                        }
                    }

                    Task.Factory.StartNew(() =>
                    {
                        bool SessionChanged = false;

                        // The session watch is active only when this process runs in session 0. In
                        // any other session, both the handler and the watch thread return at once
                        // and SessionChanged stays false.
                        uint detectProcessSessionId = SystemInfoUtil.GetCurrentProcessSessionID();

                        Microsoft.Win32.SessionSwitchEventHandler OnSessionChangedHandler = (o, e) =>
                        {
                            if (detectProcessSessionId > 0)
                            {
                                return;
                            }

                            // A console disconnect, remote disconnect or session lock counts as a
                            // change, which cancels the automatic reboot after the dialog closes.
                            if (e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect ||
                                e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock ||
                                e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteDisconnect)
                            {
                                LogUtil.Logger.Info($"Session Change reason: {e.Reason}, detectTriggerType: {detectTriggerType}");

                                SessionChanged = true;
                            }
                        };

                        // The watch thread subscribes the handler and then polls the running flag
                        // every second until the dialog has closed.
                        Thread SessionChangeThread = new Thread(() =>
                        {
                            if (detectProcessSessionId > 0)
                            {
                                return;
                            }
                            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionChangedHandler;
                            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionChangedHandler;

                            while (_isDelayedRestartRunning)
                            {
                                Thread.Sleep(1000);
                            }
                        });

                        SessionChangeThread.Start();

                        RebootNotification form = new RebootNotification();
                        form.DelayTime = delayTime;
                        form.Attention = ResourceUtil.Instance.GetString(ConstResourceUtil.Security_Reboot_Tip_Required_flagged);
                        form.OnSessionChanged = OnSessionChangedHandler;

                        // ShowDialog blocks this background task until the notification closes.
                        form.ShowDialog();

                        // Clearing the flag ends the poll loop, and Join waits for that thread, so
                        // SessionChanged is read only after the watch has stopped.
                        _isDelayedRestartRunning = false;

                        SessionChangeThread.Join();

                        // A session change during the countdown skips the reboot. Otherwise the
                        // click metric is sent and the reboot starts on a further task.
                        if (SessionChanged)
                        {
                            LogUtil.Logger.Info($"No need to auto reboot because session changed ");
                        }
                        else
                        {
                            NewMetricCollection.RebootPostNotificationClicked(detectTriggerType);
                            Task.Factory.StartNew(() =>
                            {
                                LogUtil.Logger.Info($"System Reboot Now ..., detectTriggerType: {detectTriggerType}");

                                // Runs triggered by SUHelper, PendingTask or RunonceTask reboot
                                // through the SU agent command. All other triggers launch with the
                                // restart URI.
                                if (detectTriggerType == TriggerType.SUHelper ||
                                    detectTriggerType == TriggerType.PendingTask ||
                                    detectTriggerType == TriggerType.RunonceTask
                                )
                                {
                                    LogUtil.Logger.Info("SU agent start reboot " + ConstCommandForManuAU.SystemReboot);
                                    CommandHelper.StartSUAgent(ConstCommandForManuAU.SystemReboot);
                                }
                                else
                                {
                                    LogUtil.Logger.Info("Vantage Notification start reboot " + VantageServiceConstants.URI_SU_AOURestart);
                                    LaunchVantageWithParameter(VantageServiceConstants.URI_SU_AOURestart);
                                }
                            });
                        }
                    });
                }
            }
            catch (Exception err)
            {
                // The full exception text is logged. updateResult keeps whatever was assigned, so
                // it is null if the install call itself failed.
                LogUtil.Logger.Info("DownloadAndInstallUpdatesAndHandleResult exception: " + err.ToString());
            }
            finally
            {
                // While a reboot is pending, the instance-running flag is left set. Otherwise it
                // is cleared, but only for contract calls.
                if (!needReboot)
                {
                    if (isForContract)
                    {
                        Set_IsInstancesRunning(false);
                    }
                }

            }
            // Returns the tuple from the install, with RebootNeeded replaced when result items
            // were present.
            return updateResult;
        }

    }
}
