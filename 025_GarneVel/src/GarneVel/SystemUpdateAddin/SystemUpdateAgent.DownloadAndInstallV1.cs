/*
 * Drives the download-and-install flow for system update packages and the dialogs around it.
 * DownloadAndInstallActionV1 and DownloadAndInstallUpdatesByListV1 resolve the requested ids to
 * available updates and narrow them through ConfirmOptions. They then start a download on one
 * ProgressThread and run a force-mode install whose InstallThreadCode result decides whether to
 * install, install without reboot, or schedule a defer or later task.
 * DownloadAndInstallUpdatesAndHandleResult serves a request object on a pool thread: it checks the
 * selection, may start a background prefetch, builds the reboot-required id set, may pop a
 * confirmation, runs an in-process install and turns failures into numbered error results. Static
 * fields on UpateTaskListDataBase (defer and later flags, trigger type, TaskSchedulerReason,
 * MessageBoxResult) carry state between these steps, and ResetInstallerCmdArgs is called when the
 * main install paths finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.IOWrappers;
using Common.tvt_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.Later;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Configure;
using Tvsu.DAL;
using Tvsu.Engine;
using Tvsu.Logic;
using static Tvsu.Logic.ProgressThread;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvt.DataTypes;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
using Windows.ApplicationModel.Core;
using Windows.Foundation.Collections;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        // download and install
        public async Task DownloadAndInstallActionV1(string[] updatelist, bool supportDefer = false, bool forDockFirmware = false, Action<SystemUpdateOptions>[] systemUpdateOptions = null,
            bool supportLater = false, TriggerType triggerType = TriggerType.Unknown, bool autoClose = true, bool downloadBeforeConfirm = false)
        {
            // Resolves the requested ids to Update objects keyed by id. The dictionary is fed to
            // the force-list filters, the confirmation popup and the download lookup below, so
            // this has to run before anything else in the method.
            var availableUpdateList = await GetAvailableUpdateList(updatelist);

            // confirmOptions is built in one of two ways: from the boolean parameters when no
            // option delegates are passed, or from whatever the delegates write into a fresh
            // SystemUpdateOptions.
            Config.ConfirmOptions confirmOptions;

            if (systemUpdateOptions == null)
            {
                // Default path: the defer, later and trigger values come straight from the
                // parameters and the second constructor argument is fixed to false. The
                // construction is pushed to the thread pool, and ConfigureAwait(false) lets the
                // rest of the method continue off the caller's context.
                confirmOptions = await Task<ConfirmOptions>.Run(() => 
                                { return new Config.ConfirmOptions(supportDefer, false, supportLater, triggerType); }).ConfigureAwait(false);
            }
            else
            {
                // Each non-null delegate mutates the same SystemUpdateOptions in array order, so a
                // later delegate overwrites a value an earlier one set, and null entries are
                // skipped. On this path the supportDefer, supportLater and triggerType parameters
                // are not used at all.
                var systemUpdateOption = await Task<SystemUpdateOptions>.Run(() => {
                                SystemUpdateOptions systemUpdateOption = new SystemUpdateOptions();
                                foreach (var option in systemUpdateOptions)
                                { 
                                    if (option != null)
                                        option(systemUpdateOption);
                                }
                                return systemUpdateOption; }).ConfigureAwait(false);
                confirmOptions = systemUpdateOption.confirmOptions;
                // autoUpdateOptions is replaced only when delegates are supplied. On the default
                // path the field keeps whatever an earlier call left in it.
                this.autoUpdateOptions = systemUpdateOption.autoUpdateOptions;
            }

            // These are static fields, shared by every caller in the process. They are written
            // before the popup and install steps below start, so those steps see the same defer,
            // later and trigger settings as confirmOptions.
            UpateTaskListDataBase.isSupportDefer = confirmOptions.shouldSupportDefer;
            UpateTaskListDataBase.isSupportLater = confirmOptions.shouldSupportLater;
            UpateTaskListDataBase.triggerType = confirmOptions.triggerType;
            // autoClose comes from the parameter, not from confirmOptions, while the popup below
            // is given confirmOptions.shouldAutoClose. The two can differ when option delegates
            // set their own value.
            UpateTaskListDataBase.autoClose = autoClose;

            // When IsVantageSupportRebootDelayed returns false, the reboot-package-only display is
            // switched off. This also happens when its version parse fails, because that case
            // returns false.
            if (!IsVantageSupportRebootDelayed())
            {
                confirmOptions.shouldOnlyShowRebootPackage = false;
            }

            // A single ProgressThread instance runs the initial download, any second download and
            // the install calls below, so they all act on the same thread object.
            ProgressThread progressThrd = new ProgressThread();
            // Polls every 3000 ms while IsJumpGuide reports true, with no upper bound, so the
            // whole flow stays parked until that flag clears.
            while (Tvt.Util.IniPropertyAccessor.IsJumpGuide())
            {
                await Task.Delay(3000);
            }
            checkAvailableUpdateToPackageInfoList(updatelist, availableUpdateList);
            // The two filters run in sequence and each narrows updatelist further. The defer
            // agent's ForceInstallQueryActions is passed as null when no defer agent exists.
            updatelist = await confirmOptions.FilterForceListActions(updatelist, availableUpdateList, _DeferUpdatesAgent?.ForceInstallQueryActions);
            updatelist = await confirmOptions.FilterForceRebootList(updatelist, availableUpdateList);

            // The confirmation is started here and awaited only further down. The download list is
            // built and the download started while the user is still deciding.
            var listAndPopMessageBoxResultTask = IsContinueAfterPopNotifyMessageBox(updatelist, availableUpdateList, confirmOptions.shouldSupportDefer, detectIgnorePackage: true,
                    supportLater: confirmOptions.shouldSupportLater, autoClose: confirmOptions.shouldAutoClose, onlyShowRebootPackage: confirmOptions.shouldOnlyShowRebootPackage);

            // The download list is built from the filtered updatelist, not from the confirmed
            // list, so packages the user later declines may already be downloading.
            var updateForDownload = await Task.Run(() => { return Tvsu.Engine.UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(updatelist); });
            // The returned task is awaited only on the downloadBeforeConfirm path. Otherwise the
            // download runs on in the background.
            var downLoadTask = progressThrd.ThreadStartDownload(updateForDownload, false);
            SUMessageBox.Win32DialogResult popMessageBoxResult;
            string[] forcedupdatelist;

            // downloadBeforeConfirm waits for the download to complete before reading the
            // confirmed list. On this path popMessageBoxResult is never read and no second
            // download is attempted.
            if (downloadBeforeConfirm)
            {
                await downLoadTask;
                forcedupdatelist = await listAndPopMessageBoxResultTask;
            }
            else
            {
                // The confirmed list comes first. A LastShowMessageBoxResult of UnExpected then
                // triggers a second, awaited download of just the confirmed ids through
                // ThreadBeginDownload.
                forcedupdatelist = await listAndPopMessageBoxResultTask;
                popMessageBoxResult = await Task.Run(() => { return confirmOptions.LastShowMessageBoxResult; });
                if (popMessageBoxResult == SUMessageBox.Win32DialogResult.UnExpected)
                {
                    var packageInfoList = await Tvsu.Engine.UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(forcedupdatelist);
                    await progressThrd.ThreadBeginDownload(packageInfoList);
                }
            }
            // Runs the external SystemNo process with a 60000 ms limit and stores its answer in
            // the NoReboot field. Ids are joined with ';', so A and B give "-p A;B -o
            // SYSTEMUPDATE". The popup has already finished, so this value only affects the
            // message text of later IsContinueAfterPopNotifyMessageBox calls.
            NoReboot = await Task<bool>.Run(() =>
                     {
                         SystemNo systemNo = new SystemNo();
                         return systemNo.LaunchSystemNoProcess("SystemNo", "-command CheckForceRebootPackage -p " + string.Join(";", forcedupdatelist) + " -o SYSTEMUPDATE", 60000);
                     }).ConfigureAwait(false);

            
            // An empty confirmed list means nothing to install. A defer task is scheduled with the
            // counter decremented (the default argument), and the method returns before
            // ResetInstallerCmdArgs is reached.
            if (forcedupdatelist.Length == 0)
            {
                CreateDeferTask();
                return;
            }

            // Force-mode install of the confirmed list, passing along the trigger type and whether
            // the defer counter should drop. The il code in the result picks the branch below.
            var result = await progressThrd.ThreadStartMultipleInstall(forcedupdatelist, forceMode: true,
                triggerType: confirmOptions.triggerType, decreaseDeferCount: confirmOptions.decreaseDefercount).ConfigureAwait(false);

            // Reads the static MessageBoxResult, not the local popMessageBoxResult, and sends
            // nothing unless later support is on.
            SendMetricClickRebootNotification(UpateTaskListDataBase.MessageBoxResult, confirmOptions.shouldSupportLater);            
            
            // Only this branch also requires er to equal ER_OK; the other branches match on il
            // alone. A null result or an unlisted il code skips every branch and goes straight to
            // the reset.
            if (result != null && result.er == (int)ErrorCode.ER_OK
                && result.il == (int)InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall)
            {
                await progressThrd.ThreadBeginInstall().ConfigureAwait(false);
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_DelayInstall)
            {
                // Delay: record the reason and schedule a defer task that decrements the defer
                // counter.
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_DelayInstall;
                CreateDeferTask();
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_ForceInstall)
            {
                // Force install: record the reason and schedule a defer task with false, so the
                // defer counter is left unchanged.
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_ForceInstall;
                CreateDeferTask(false);
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_CancelInstall)
            {
                // Cancel only records the reason. No task is scheduled and nothing is installed.
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_CancelInstall;
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_ForceInstallDenyReboot)
            {
                // The user allowed installation but refused the reboot, so the install runs
                // without one.
                await progressThrd.ThreadBeginInstallWithoutReboot().ConfigureAwait(false);
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_Later)
            {
                // Later records its own reason and goes through CreateLaterTask, which uses a
                // fixed 120-minute offset and does not touch the defer counter.
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_Later;
                CreateLaterTask(); 
            }

            // Reached after every result branch, including a null result, but not after the
            // empty-list return above.
            UpateTaskListDataBase.Instance.ResetInstallerCmdArgs();
        }

        /// <summary>
        /// Reports which reboot-notification button was used, together with the running count of
        /// consecutive Later clicks. OK, NO_Cancel and Close report the count and then reset it.
        /// Later reports it and then increments it. Example: Later, Later, OK reports 0, then 1,
        /// then 2, and the count ends at 0. Other dialog results send nothing.
        /// </summary>
        private void SendMetricClickRebootNotification(SUMessageBox.Win32DialogResult dialogResult, bool supportLater)
        {
            // Without later support no metric is sent and the Later counter is left as it is.
            if (supportLater == false)
            {
                return;
            }

            switch (dialogResult)
            {
                case SUMessageBox.Win32DialogResult.OK_YES:
                    NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.RebootNow, LaterContext.Instance().ClickedLaterCount);
                    LaterContext.Instance().ResetClickedLaterCount();
                    break;
                case SUMessageBox.Win32DialogResult.NO_Cancel:
                    NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.PostpohneAndRemind, LaterContext.Instance().ClickedLaterCount);
                    LaterContext.Instance().ResetClickedLaterCount();
                    break;
                case SUMessageBox.Win32DialogResult.Close:
                    NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.CloseWithoutOption, LaterContext.Instance().ClickedLaterCount);
                    LaterContext.Instance().ResetClickedLaterCount();
                    break;
                case SUMessageBox.Win32DialogResult.Later:
                    NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.PostponeAndRemind, LaterContext.Instance().ClickedLaterCount);
                    LaterContext.Instance().IncClickedLaterCount();
                    break;
                default:
                    break;
            }
        }

        private void CreateDeferTask(bool decreaseDeferCount = true)
        {
            // The delay is in minutes. The 60-minute fallback applies only when there is no defer
            // agent, and in that case the CreateTaskScheduler call below is also skipped.
            uint delayTime = this._DeferUpdatesAgent?.DeferTime ?? 60;
            DateTime futureTime = DateTime.Now.AddMinutes(delayTime);
            // The "s" format gives a sortable local time such as 2 hours 30 minutes ahead written
            // as yyyy-MM-ddTHH:mm:ss. For example, DeferTime 30 at 10:00 schedules 10:30 that day.
            this._DeferUpdatesAgent?.CreateTaskScheduler(futureTime.ToString("s"));
            // ForceInstall calls this with false so a forced install does not use up a user's
            // defer.
            if (decreaseDeferCount)
            {
                this._DeferUpdatesAgent?.DecrementDeferCounter();
            }
        }

        private void CreateLaterTask()
        {
            LogUtil.Logger.Info("Create defer task for selecting later");
            ConfigScheduleTaskSubscription configScheduleTask = new ConfigScheduleTaskSubscription();
            // Goes through ConfigScheduleTaskSubscription with the CREATEDEFER command and a time
            // 120 minutes from now, in the same "s" format used by CreateDeferTask.
            configScheduleTask.Run(new[] { "CREATEDEFER", DateTime.Now.AddMinutes(120).ToString("s") });
        }

        /// <summary>
        /// Removes reboot-delayed packages, and their child updates, when the machine is not on AC
        /// power. Any power line status other than Online counts as unplugged, including Unknown.
        /// On AC power a copy of the input is returned unchanged. Example: on battery, [A
        /// (Delayed), B (no reboot)] returns [B] and A is marked as a failed install.
        /// </summary>
        private string[] FilterRebootDelayedPackageIfNoACadapter(string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            // The key-process phase is recorded before the power check, so it is set whether or
            // not any package is dropped.
            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.EULAAgreed);
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.ContinueAfterMessageBox);

            var dest = forcedupdatelist.ToList();

            if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online)
            {
                List<string> ignoreList = new List<string>();
                List<string> processList = new List<string>();

                foreach (var updateId in forcedupdatelist)
                {
                    // Dictionary indexing throws KeyNotFoundException for an id missing from
                    // availableupdateList, so every input id must have been resolved beforehand.
                    var updt = availableupdateList[updateId];
                    if (updt != null && updt.Package.Reboot.Type == RebootType.Delayed)
                    {
                        // Child updates of a dropped package are added to ignoreList as well. They
                        // are removed from the result if they also appear in the input.
                        ProcessACNotPluggedIgnoreUpdate(updt, ignoreList, forcedupdatelist, availableupdateList);
                    }
                }

                // remove ignored packages 
                foreach (var updateId in forcedupdatelist)
                {
                    // Rebuilds the list in input order, leaving out every id in ignoreList.
                    // Relative order of the kept ids is preserved.
                    if (!ignoreList.Contains(updateId))
                    {
                        processList.Add(updateId);
                    }
                }

                dest = processList;
            }

            return dest.ToArray();
        }

        /// <summary>
        /// Marks one update, and recursively each child update from its detector, as cancelled
        /// because of missing AC power. Children are processed before the parent is written, and
        /// each one gets the same persistence steps.
        /// </summary>
        private void ProcessACNotPluggedIgnoreUpdate(Update updt, List<string> ignoreList, string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            LogUtil.Logger.Info("Ignore to install reboot delayed package due to AC adapter not plugged in:" + updt.Id);
            ignoreList.Add(updt.Id);

            // The detector is loaded here so that ChildUpdates is available for the recursion
            // below.
            updt.LoadUpdateDetector(false);
            try
            {
                // Any exception while walking children is logged and swallowed, so the parent is
                // still marked failed even if its children could not be read.
                if (updt.Detector != null && updt.Detector.ChildUpdates != null)
                {
                    foreach (var child_ud in updt.Detector.ChildUpdates)
                    {
                        ProcessACNotPluggedIgnoreUpdate(child_ud, ignoreList, forcedupdatelist, availableupdateList);
					}
                }
            }
            catch
            {
                LogUtil.Logger.Info("got exception when load child updates of package " + updt.Id);
            }

            // The in-memory status and install time are set first so that the history save and the
            // database writes below all see INSTALL_FAILED. InstallDate is stored as DateTime
            // ticks.
            updt.Status = UpdateStatus.INSTALL_FAILED;
            updt.InstallDate = DateTime.Now.Ticks;
            // The history entry is tagged "Canceled" while the status stays INSTALL_FAILED, and
            // the task list entry is set to installfailed.
            new UpdateHistoryManager().SaveUpdateHistory(updt, "Canceled");
            DataBase.Instance.ChangeInstallDate(updt, false);
            DataBase.Instance.ChangeStatus(updt, UpdateStatus.INSTALL_FAILED);
            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(updt.Id, Tvsu.Engine.UpdateTaskStatus.installfailed, true);
            Tvsu.Util.KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(updt.Id, updt.Source, updt.Package.Reboot.Type, updt.Package.Version, updt.Title);
            Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo("The update package installation was aborted due to unplugged power");

            // The history is exported to WMI only when IsVantageLEInstalled reports true.
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                new UpdateHistoryManager().ExportUpdateHistoryToWmi();
            }
        }

        /// <summary>
        /// Decides whether reboot-delayed packages may be shown on their own. The LE variant is
        /// accepted at any parsable version. Other versions must be strictly greater than 4.15.0.0.
        /// With no version at all, the answer depends on IsBaiyingInstalled. Any exception, such as
        /// an unparsable version, leaves the result false.
        /// </summary>
        private bool IsVantageSupportRebootDelayed()
        {
            bool ret = false;
            string companionVersion = string.Empty;
            try
            {
                bool isCvantageLE = false;
                companionVersion = GetCurrentVantageVersion(ref isCvantageLE);
                if (!string.IsNullOrEmpty(companionVersion))
                {
                    var version = Version.Parse(companionVersion.Replace(",", "."));
                    if (isCvantageLE)
                    {
                        ret = true;
                    }
                    else
                    {
                        if (version.CompareTo(Version.Parse("4.15.0.0")) > 0)
                        {
                           ret = true;
                        }
                    }
                }
                else if (EnvironmentUtilities.IsBaiyingInstalled())
                {
                    ret = true;
                }
            }
            catch (Exception)
            {
            } 

            LogUtil.Logger.Info("Vantage " + (ret ? "support" : "not support") + " reboot delayed packages");
            return ret;
        }

        /// <summary>
        /// Opens the companion app's system update page as the logged-on user. Impersonation starts
        /// only when the start delegate is set. The launch branch is picked by comparing
        /// CurrentAppName against the known app-name constants. Exceptions from launching are
        /// logged and swallowed, so the stop-impersonation step after the catch still runs.
        /// </summary>
        private uint LaunchVantageWithParameter(string param)
        {
            LogUtil.Logger.Info("Called LaunchVantageWithParameter, parameter:" + param);
            uint pid = 0;
            if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
            try
            {
                var currentAppName = UpateTaskListDataBase.Instance.CurrentAppName;
                // The stable family name is tried first and the beta one only if the stable one is
                // not installed. In both cases param is passed through unchanged.
                if (currentAppName == CURRENT_UAP_NAME)
                {
                        if (new PackageLocator().IsUWPInstalled(UAP_FAMILYNAME))
                        {
                            LaunchVantage(UAP_FAMILYNAME, param);
                        }
                        else if (new PackageLocator().IsUWPInstalled(UAP_FAMILYNAME_BETA))
                        {
                            LaunchVantage(UAP_FAMILYNAME_BETA, param);
                        }
                }
                else if (currentAppName == CURRENT_LE_UAP_NAME)
                {
                    LogUtil.Logger.Info("E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8 is installed, trying to launch with protocol evritra-vantage3:system-updates?action=showstatus");
                    // This branch ignores param and always launches with the fixed system-updates
                    // status protocol string.
                    if (new PackageLocator().IsUWPInstalled(UAP_VANTAGE_LE_FAMILYNAME))
                    {
                        LaunchVantage(UAP_VANTAGE_LE_FAMILYNAME, "evritra-vantage3:system-updates?action=showstatus");
                    }
                }
                else if (currentAppName == CURRENT_BAIYING_APP_NAME)
                {
                    LogUtil.Logger.Info("Baiying is installed, trying to launch with protocol evritra-baiying:system-updates");
                    string winpath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    var exePath = Path.Combine(winpath, "explorer.exe");
                    // explorer.exe is taken from the Windows folder and started with the protocol
                    // string only after ValidateExecutable accepts it. Otherwise a warning is
                    // logged and nothing is launched.
                    if (Tvsu.Util.ProcessLauncher.ValidateExecutable(exePath))
                    {
                        InteropsHelper.CreateProcess(exePath, winpath, "evritra-baiying:system-updates");
                    }
                    else
                    {
                        LogUtil.Logger.Warn("Validate Signature failed for: " + exePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while trying to launch Vantage Application " + ex.Message);
            }
            if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }

            return pid;
        }

        /// <summary>
        /// Activates the package by building its app user model id as familyName + "!App". The
        /// activation pid is written to a local and not used further.
        /// </summary>
        private void LaunchVantage(string familyName,string param)
        {
            uint pid = 0;
            if (new PackageLocator().IsUWPInstalled(familyName))
            {
                LogUtil.Logger.Info(familyName + " is installed, trying to launch with appUserModelId: " + familyName + "!App " + param);
                ApplicationActivationHelper.ActivateApplication(familyName + "!App", param, ActivateOptions.ActivationOptionNone, out pid);
            }
        }

        /// <summary>
        /// Asks the user to restart and returns true only on an accepted restart. The caption is
        /// appName if given, otherwise the current app name, and "baiying" in any case is mapped to
        /// CURRENT_BAIYING_APP_NAME. The prompt runs in SUMessageBox.exe when its signature
        /// validates, and in a Windows Forms Yes/No box otherwise. The outcome is always recorded
        /// with ClickRebootDialog before returning.
        /// </summary>
        public bool IsContinueToRebootSystem(int timeOut, string startTime, TriggerType triggerType, string appName = null, uint delayTime = 5)
        {
            bool ret = false;
            string messageBoxText = Tvsu.Util.NotificationManager.GetForceRebootMessage(timeOut);
            string messageBoxText_Counting = Tvsu.Util.NotificationManager.GetForceRebootCountingMessage();
            string caption = appName != null ? appName : UpateTaskListDataBase.Instance.CurrentAppName;
            if(caption.ToLower().Equals("Baiying".ToLower()))
            {
                caption = CURRENT_BAIYING_APP_NAME;
            }
            string companionVersion = string.Empty;
            try
            {
                if (appName == null)
                {
                    bool isCvantageLE = false;
                    companionVersion = GetCurrentVantageVersion(ref isCvantageLE);
                    if (!string.IsNullOrEmpty(companionVersion))
                    {
                        var version = Version.Parse(companionVersion.Replace(",", "."));
                        if (!isCvantageLE && version.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
                            caption = OLD_UAP_NAME;
                        }
                    }
                }
            }
            catch (Exception)
            {
            } 

            bool rtlOption = false;
            var locale = NotificationManager.GetCurrentLocale();
            if (!string.IsNullOrEmpty(locale))
            {
                // Right-to-left layout is used only for the exact locale strings "ar" and "he". A
                // regional tag that differs from these strings keeps left-to-right.
                if (locale.Equals("ar") || locale.Equals("he"))
                {
                    rtlOption = true;
                }
            }

            // The dialog executable is expected next to the executing assembly.
            var messagebox_exe_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SUMessageBox.exe";

            if (ValidateEvritraSignature(messagebox_exe_path))
            {
                using (Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher processLauncher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {                    
                    SUMessageBox.SUMessageBoxRequest messageBoxRequest = new SUMessageBox.SUMessageBoxRequest
                    {
                        Title = caption,
                        Message = messageBoxText,
                        PrimaryButton = Tvsu.Util.NotificationManager.GetStringFromNLSRepository("REBOOT_NOW_TEXT"),
                        IsCloseBtnVisible = false,
                        RightToLeft = rtlOption,
                        CompanyName = _ADPolicyAgentWrapper.CompanyName,
                        CompanyLogoName = Tvsu.Util.NotificationManager.GetCustomizedLogoName(new DirectoryWrapper()),
                        AccCloseName = NotificationManager.GetStringFromNLSRepository("acc_close"),
                        AccCompanyLogoName = NotificationManager.GetStringFromNLSRepository("acc_company_logo"),
                        RestartTimerStartTime = startTime,
                        CountDownText = messageBoxText_Counting,
                        RebootDeleyTime= delayTime,
                        AutoClose= (delayTime==5),
                    };
                    // The badge request is attached only for auto-update prompts titled with the
                    // LE app name. Building it also writes "activity" to the badge status registry
                    // value.
                    if(triggerType==TriggerType.AutoUpdate && messageBoxRequest.Title== CURRENT_LE_UAP_NAME)
                    {
                        messageBoxRequest.AppServiceRequest = GetBadgeRequest();
                    }

                    // The request is serialized to JSON and passed as the command-line argument
                    // after CovertJsonToAgrumentString collapses the doubled newline escapes.
                    var agrument = CovertJsonToAgrumentString(JsonConvert.SerializeObject(messageBoxRequest.ToJson()));
                    var process = processLauncher.LaunchUserProcess(messagebox_exe_path, agrument);
                    var handle = process.Handle;
                    // Blocks the calling thread until the user closes the dialog process, with no
                    // timeout.
                    process.WaitForExit();
                    var exitCode = process.ExitCode;
                    // Only exit code -4 counts as acceptance. Every other code is logged and makes
                    // the method return false.
                    if (!exitCode.Equals(-4))
                    {
                        LogUtil.Logger.Info("Reboot Dialog Exit abnormal with ExitCode: " + exitCode);
                        ret = false;

                        // For auto-update prompts with the standard app title, exit codes -9, -8,
                        // -5 and -3 also send an add-notification request. Other codes send
                        // nothing.
                        if (triggerType == TriggerType.AutoUpdate && messageBoxRequest.Title == CURRENT_UAP_NAME)
                        {
                            switch (exitCode)
                            {
                                case -9:
                                case -8:
                                case -5:
                                case -3:
                                    if (SendAddNotificationRequest())
                                    {
                                        LogUtil.Logger.Info($"AddNotificationRequest sent by {triggerType}, exit code: {exitCode}");
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // On acceptance a second SUMessageBox.exe run sends a ClearBadges request
                        // and is waited on as well. Dock-attach and run-once triggers skip this
                        // step.
                        switch (triggerType)
                        {
                            case TriggerType.DockAttachEvent:
                            case TriggerType.RunonceTask:
                                break;
                            default:
                                {
                                    var agrument1 = CovertJsonToAgrumentString(JsonConvert.SerializeObject(GetClearBadgeRequest().ToJson()));
                                    var process1 = processLauncher.LaunchUserProcess(messagebox_exe_path, agrument1);
                                    var handle1 = process1.Handle;
                                    process1.WaitForExit();
                                    LogUtil.Logger.Info($"ClearBadges request sent by {triggerType}, exit code:{process1.ExitCode}");
                                }
                                break;
                        }
                        ret = true;
                    }
                }
            }
            else
            {
                LogUtil.Logger.Warn("Certificate validation failed - " + messagebox_exe_path);
                using (new ImpersonateHelper())
                {
                    // The fallback box runs under ImpersonateHelper on the default desktop. Yes,
                    // or OK, sets the result to true, and any other answer leaves it false.
                    var result = MessageBox.Show(messageBoxText, caption, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                    if (DialogResult.OK == result || DialogResult.Yes == result)
                    {
                        ret = true;
                    }
                }
            }
            Tvsu.Util.MetricCollectionSub.ClickRebootDialog(ret);
            return ret;
        }

        /// <summary>
        /// Builds the app-service request that sets the badge glyph to "activity". It also records
        /// the same value in the badge status registry entry, so the registry and the requested
        /// badge match.
        /// </summary>
        private ValueSet GetBadgeRequest()
        {
            var request = new ValueSet();
            request.Add("Command", "SetBadgeGlyph");
            request.Add("SecondKey", "Glyph");
            request.Add("SecondValue", "activity");
            new RegistryHelper().WriteValue(BadgeStatusRegistryPath, BadgeStatusRegistryKey, "activity", false, RegistryValueType.REG_SZ);
            LogUtil.Logger.Info("Ready to send SetBadgeGlyph request.");
            return request;
        }

        private static SUMessageBox.SUMessageBoxRequest GetClearBadgeRequest()
        {
            // Writes "none" to the badge status registry value before building the ClearBadges
            // request, the counterpart of the "activity" value written by GetBadgeRequest.
            new RegistryHelper().WriteValue(BadgeStatusRegistryPath, BadgeStatusRegistryKey, "none", false, RegistryValueType.REG_SZ);
            SUMessageBox.SUMessageBoxRequest messageBoxRequest = new SUMessageBox.SUMessageBoxRequest
            {
                AppServiceRequest =
                new ValueSet
                {
                    { "Command", "ClearBadges" },
                }
            };

            return messageBoxRequest;
        }

        /// <summary>
        /// Turns each backslash-backslash-n sequence in the JSON text into backslash-n, and does
        /// the same for r. Text containing the two characters backslash and n serializes as a
        /// doubled backslash plus n. After this step a JSON reader decodes it as a real line break,
        /// so the dialog shows it on a new line.
        /// </summary>
        private static string CovertJsonToAgrumentString(string json)
        {
            var ret = json.Replace("\\\\n", "\\n");
            ret = ret.Replace("\\\\r", "\\r");
            return ret;
        }       
      
        /// <summary>
        /// List-based variant of the flow that returns the install status to the caller. A null
        /// confirmOptions becomes a default instance. Unlike DownloadAndInstallActionV1 it shows no
        /// separate confirmation before the install call, has no Later branch, does not await its
        /// download task and does not call ResetInstallerCmdArgs.
        /// </summary>
        public async Task<InstallThreadStatus> DownloadAndInstallUpdatesByListV1(string[] updatelist, ConfirmOptions confirmOptions = null)
        {
            var availableupdateList = await GetAvailableUpdateList(updatelist);

            if(confirmOptions == null)
            {
                confirmOptions = new ConfirmOptions();
            }
            UpateTaskListDataBase.isSupportDefer = confirmOptions.shouldSupportDefer;
            UpateTaskListDataBase.isSupportSilient = confirmOptions.shouldSupportSilient;
            // Silent mode forces the AutoUpdate trigger, whatever confirmOptions.triggerType says,
            // and registers each requested id as an update task with the flag set to true.
            if (confirmOptions.shouldSupportSilient)
            {
                UpateTaskListDataBase.triggerType = TriggerType.AutoUpdate;
                foreach (var updateId in updatelist)
                {
                    UpateTaskListDataBase.Instance.AddUpdateTask(updateId, true);
                }
            }
            else
            {
                UpateTaskListDataBase.triggerType = confirmOptions.triggerType;
            }

            if (!IsVantageSupportRebootDelayed())
            {
                confirmOptions.shouldOnlyShowRebootPackage = false;
            }

            checkAvailableUpdateToPackageInfoList(updatelist, availableupdateList);
            // Only the forced subset returned by FilterForceList is passed to the install call
            // below. The download list is still built from the full updatelist.
            var forcedupdatelist = await confirmOptions.FilterForceList(updatelist, availableupdateList);

            ProgressThread progressThrd = new ProgressThread();
            var message = await Task.Run(() => { return Tvsu.Util.NotificationManager.GetUpdateMessage(forcedupdatelist, availableupdateList, confirmOptions.shouldSupportDefer, false, _DeferUpdatesAgent?.DeferTime, _DeferUpdatesAgent?.DeferLimit, _DeferUpdatesAgent?.GetDeferCounter(), confirmOptions.shouldOnlyShowRebootPackage); });
            string hlmessage = string.Empty;
            // Takes the highlight text from the first Forced package flagged for registry
            // highlight and stops at that match. With no such package, hlmessage stays empty.
            foreach (var updt in availableupdateList.Values)
            {
                if (updt.Package.Reboot.Type == RebootType.Forced && updt.Is_registry_highlight)
                {
                    hlmessage = updt.Package.Viewer.Hl_Text;
                    break;
                }
            }

            var updateForDownload = await Task.Run(() => { return Tvsu.Engine.UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(updatelist); });
            var downLoadTask = progressThrd.ThreadStartDownload(updateForDownload, false);

            var result = await progressThrd.ThreadStartMultipleInstall(forcedupdatelist).ConfigureAwait(false);

            // The message box result is read only after the install call returns. An UnExpected
            // result starts a download of the forced list whose task is not awaited.
            var popMessageBoxResult = await Task.Run(() => { return confirmOptions.LastShowMessageBoxResult; });

            if (popMessageBoxResult == SUMessageBox.Win32DialogResult.UnExpected)
            {
                var packageInfoList = await Tvsu.Engine.UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(forcedupdatelist);                
                var forInstallTask = progressThrd.ThreadBeginDownload(packageInfoList);
            }

            // Same result-to-action mapping as in DownloadAndInstallActionV1 for the agree, delay,
            // force, cancel and deny-reboot codes. An unmatched code just returns the result.
            if (result != null && result.er == (int)ErrorCode.ER_OK && result.il == (int)InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall)
            {
                await progressThrd.ThreadBeginInstall().ConfigureAwait(false);
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_DelayInstall)
            {
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_DelayInstall;
                CreateDeferTask();
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_ForceInstall)
            {
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_ForceInstall;
                CreateDeferTask(false);
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_CancelInstall)
            {
                UpateTaskListDataBase.TaskSchedulerReason = (int)InstallThreadCode.IL.IL_ForceMode_CancelInstall;
            }
            else if (result != null && result.il == (int)InstallThreadCode.IL.IL_ForceMode_ForceInstallDenyReboot)
            {
                await progressThrd.ThreadBeginInstallWithoutReboot().ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Serves a download-and-install request on a pool thread and blocks there on the Wait and
        /// Result calls inside. Early failures return ready-made Failure results: 308 for a bad
        /// client id, and busy or defer-admin codes from the prefetch checks.
        /// InvalidOperationException from anywhere in the outer try is turned into a result built
        /// from a COM power-condition query. Other exceptions before the inner try, including the
        /// one-minute TimeoutException, propagate to the awaiting caller.
        /// </summary>
        public async Task<Tuple<DownloadAndInstallResponse, InstallThreadStatus>> DownloadAndInstallUpdatesAndHandleResult(DownloadAndInstallRequest requestXml, uint sessionId, string clientId, Action<Response> intermediateResponseFunction, bool isForContract = false, ConfirmOptions confirmOptions = null)
        {
            return await Task.Run(() =>
            {
                try
                {
                    
                    var response = new DownloadAndInstallResponse 
                    {
                        Result = new DownloadAndInstallResponse.DetailedResult() 
                        {
                            EngineResult = new EngineResult()
                            {
                                Status = "Failure",
                                Error = new Error()
                                {
                                    ErrorCode = 0,
                                    ErrorMessage = "",
                                },
                            },
                        }
                    };
                    // The response starts as a Failure with error code 0. Later steps replace
                    // response.Result rather than editing this object.
                    var sucResult = response.Result.EngineResult;

                    try
                    {
                        // The client id is set with the FirstTime condition. Any exception returns
                        // error 308 with the exception message before the intermediate response is
                        // sent.
                        requestXml.ClientId = (clientId, ClientIdUpdateCondition.FirstTime);
                    }
                    catch (Exception e)
                    {
                        response.Result = new DownloadAndInstallResponse.DetailedResult()
                        {
                            EngineResult = new EngineResult()
                            {
                                Status = "Failure",
                                Error = new Error()
                                {
                                    ErrorCode = 308,
                                    ErrorMessage = e.Message,
                                },
                            },
                        };
                        return new Tuple<DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.InstallThreadStatus>(response, null);
                    }

                    // The caller receives one "Intermediate" response before any prefetch or
                    // install work starts.
                    if (intermediateResponseFunction != null)
                    {
                        intermediateResponseFunction(new DownloadAndInstallResponse("Intermediate"));
                    }
                  
                    // This id is later handed to PrefetchSessionWaiter on the non-individual
                    // install path.
                    uint prefetchSessionId = new Random().GetHashCode().Abs();

                    // The prefetch block runs only in User install mode and only when the request
                    // carries Install or Download data. The configuration query is built as an
                    // Admin-mode request that carries SelectForContractForce through.
                    if ((requestXml.Updates.Value.Install != null || requestXml.Updates.Value.Download != null) && requestXml.Updates.Value.InstallMode is DownloadAndInstallRequest.InstallModes.User)
                    {
                        var task = new Messages().GetUpdatesConfigurationAsync(new DownloadAndInstallRequest(
                            new RawXmlElement($@"
                                    <DownloadAndInstallRequest>
                                        <IdsToUpdate>
                                            <Col> {requestXml.UpdateId.Value} </Col>
                                            <Col> {requestXml.UpdateId.Value} </Col>
                                        </IdsToUpdate>
                                        <InstallMode>
                                            Admin
                                        </InstallMode>
                                        <SelectForContractForce>{requestXml.SelectForContractForce.Value}</SelectForContractForce>
                                    </DownloadAndInstallRequest> ").XmlDocument.FirstChild
                                ));

                        // Waits up to one minute on the configuration query and throws
                        // TimeoutException if it has not finished; otherwise Result below reads it.
                        if (!task.Wait(new TimeSpan(0, 1, 0)))
                        {
                            throw new TimeoutException("The updates configuration query did not complete within one minute.");
                        }

                        var updateListInformation = task.Result;

                        // An update is kept when its id contains any requested id as a
                        // case-insensitive substring, so "ABC" also matches "XABCY". Its status
                        // must also allow prefetch or retry, or the update must be Forced (or the
                        // call is for a contract) and not yet installed successfully.
                        var updateList = updateListInformation.GetUpdates(UpdateSource.SystemUpdate, (Update r) =>
                                requestXml.UpdateId.Value.Any(updateId => r.Id.IndexOf(updateId, StringComparison.OrdinalIgnoreCase) >= 0)
                                    && (r.Status == Tvsu.Beans.UpdateStatus.AvailableForPrefetch
                                        || r.Status == Tvsu.Beans.UpdateStatus.FinishedPrefetch
                                        || ((r.Package.Reboot.Type == RebootType.Forced || isForContract) && r.Status != Tvsu.Beans.UpdateStatus.INSTALL_SUCCESSFUL)
                                        || r.Status == Tvsu.Beans.UpdateStatus.Unknown
                                        || r.Status == Tvsu.Beans.UpdateStatus.PrefetchFailed));

                        // The InvalidOperationExceptions thrown here are caught by the outer
                        // handler, so the caller gets the COM-derived error result, not this
                        // message.
                        if (updateList.Any(r => r.IngoreUpdate))
                        {
                            throw new InvalidOperationException("It's forbidden to install ignored packages via VantageService.");
                        }

                        // Every Forced package must share the severity of the first Forced one.
                        // Example: Forced packages with severities 1 and 2 throw here.
                        if (updateList.Any(r => r.Package.Reboot.Type == RebootType.Forced
                            && r.Package.Severity != updateList.FirstOrDefault(r2 => r2.Package.Reboot.Type == RebootType.Forced).Package.Severity))
                        {
                            throw new InvalidOperationException("Not all selected packages have a reboot type.");
                        }
                        else if ((updateList.Any(r => r.Package.Reboot.Type == RebootType.Forced) || isForContract)
                            && updateList.Any(r => r.Package.Reboot.Type == RebootType.Delayed))
                        {
                            throw new InvalidOperationException("There are forced reboot and delayed reboot packages in the update set.");
                        }

                        //The update id for NJoy firmware is generated by the engine, use package name to distinguish the njoy from prefetch and not via service.
                        const string njoyPackageName = "Firmware INV_TVT_PC_BIOS_NJOY";
                        // The second firmware copy is an entry other than the first update that is
                        // marked for prefetch and whose title contains the firmware package name.
                        var njoyPackage = updateList.FirstOrDefault(r => r.Id != updateList.First().Id && r.IsForPrefetch && r.Title.Contains(njoyPackageName));

                        //Do async prefetching for all the packages including NJoy#2
                        if (requestXml.InstallMode.Value == DownloadAndInstallRequest.InstallModes.User 
                            && (updateList.Length > 1 || njoyPackage != null)
                            && updateList.Any(r => r.Package.Reboot.Type == RebootType.Forced || r.Package.Reboot.Type == RebootType.Delayed || isForContract))
                        {
                            // Contract-force requests use the PrefetchForContract trigger, all
                            // others Prefetch. Only ids marked for prefetch are included.
                            var updattask = UpdateTask.CreateInstance(
                                Tvsu.Engine.UpateTaskListDataBase.Instance,
                                requestXml.SelectForContractForce.Value ? TriggerType.PrefetchForContract : TriggerType.Prefetch,
                                updateList.Where(r => r.IsForPrefetch).Select(r => r.Id).ToArray(), 
                                sessionId,
                                clientId,
                                true,
                                requestXml.SelectForContractForce.Value);
                            
                            // A pending reboot for a force package stops the request with the
                            // installer-busy pending-reboot code. The task built above is then
                            // never queued.
                            if (DataBase.Instance.IsRebootTaskpendingForForcePackage())
                            {
                                response.Result = new DownloadAndInstallResponse.DetailedResult()
                                {
                                    EngineResult = new EngineResult()
                                    {
                                        Status = "Failure",
                                        Error = new Error()
                                        {
                                            ErrorCode = (int)ErrorCode.ER_InstallerBusy_PendingReboot,
                                            ErrorMessage = NotificationManager.GetStringFromNLSRepository("PENDING_REBOOT_PACKAGE_LOCK")
                                        },
                                    },
                                };
                                return new Tuple<DownloadAndInstallResponse, InstallThreadStatus>(response, null);
                            }

                            // The task is queued before DoTask runs. A false from DoTask returns
                            // the installer-busy in-progress code.
                            Tvsu.Engine.UpateTaskListDataBase.Instance.AddUpdateTaskToPrefetchTaskList(null, updattask);
                            if (!updattask.DoTask())
                            {
                                response.Result = new DownloadAndInstallResponse.DetailedResult()
                                {
                                    EngineResult = new EngineResult()
                                    {
                                        Status = "Failure",
                                        Error = new Error()
                                        {
                                            ErrorCode = (int)ErrorCode.ER_InstallerBusy_InProgress,
                                            ErrorMessage = NotificationManager.GetStringFromNLSRepository("STATUS_TEXT_INSTALLER_BUSY_INPROGRESS")
                                        },
                                    },
                                };
                                return new Tuple<DownloadAndInstallResponse, InstallThreadStatus>(response, null);
                            }
                            
                            while (Tvt.Util.IniPropertyAccessor.IsJumpGuide())
                            {
                                // Same 3000 ms jump-guide wait as in the V1 flow, done as a
                                // blocking wait on this pool thread.
                                Task.Delay(3000).Wait();
                            }                                
                            var packageInfoList = Tvsu.Engine.UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(updattask.UpdateId).Result;
                            // The prefetch download reuses the task's previous session id.
                            // Contract calls lock the source to SystemUpdateForContractForce.
                            var progressThread = new ProgressThread(updattask.PreviousSessionId);
                            if(isForContract)
                                progressThread.LockUpdateSource = UpdateSource.SystemUpdateForContractForce;

                            // The admin defer filter is skipped for contract-force requests. Its
                            // callback does nothing, so only the boolean answer is used.
                            if(!requestXml.SelectForContractForce.Value && IsUpdateFilteredByDeferAmin(packageInfoList, (options, updt) => { }))
                            {
                                response.Result = new DownloadAndInstallResponse.DetailedResult()
                                {
                                    EngineResult = new EngineResult()
                                    {
                                        Status = "Failure",
                                        Error = new Error()
                                        {
                                            ErrorCode = (int)ErrorCode.ER_InstallerBusy_DeferAdmin,
                                            ErrorMessage = NotificationManager.GetStringFromNLSRepository("UPDATES_DEFER_BY_ADMIN"),
                                        },
                                    },
                                };
                                return new Tuple<DownloadAndInstallResponse, InstallThreadStatus>(response, null);
                            }
                            
                            // The prefetch download is started and not awaited. It keeps running
                            // while the reboot report and install steps below proceed.
                            var downloadTask = progressThread.ThreadStartDownload(packageInfoList);
                        }
                    }
                  
                    // Check and generate reboot package details for intermediateResponseFunction in case that Download-And-Install finishes before async prefetch.
                    HashSet<string> rebootUpdateIds = new HashSet<string>();
                    // The reboot report is built from IdsToUpdate, which is a separate field from
                    // the UpdateId value used in the prefetch block.
                    var updatelistInfo = requestXml.IdsToUpdate.Value.UpdateIds.ToArray();

                    var availableupdateList = GetAvailableUpdateList(updatelistInfo).Result;

                    string udOutString = "<Updates>";

                    bool hasPackagesNeedToContinue = false;
                    bool hasRebootPackages = false;
                    foreach (var UpdateId in updatelistInfo)
                    {
                        var updt = availableupdateList[UpdateId];
                        
                        // Hidden packages are left out: the restriction list must be empty or lack
                        // "is_hidden". Forced, Delayed and, in contract mode, all visible packages
                        // become Update entries.
                        if(updt.Package.Restriction.Length == 0 || !updt.Package.Restriction.Contains("is_hidden")) {
                            if(updt.Package.Reboot.Type == RebootType.Forced || updt.Package.Reboot.Type == RebootType.Delayed || isForContract)
                            {
                                udOutString += "\r\n\t<Update>\r\n\t\t" +
                                        "<Id>" + updt.Id + "</Id>\r\n\t\t" +
                                        "<Type>package</Type>\r\n\t\t" +
                                        "<Source>" + "SystemUpdate" + "</Source>\r\n\t\t" +
                                        "<Package href=\"" + updt.Package.Path + "\" />\r\n\t" +
                                        "</Update>";

                                if(updt.Package.Reboot.Type == RebootType.Forced) {
                                    hasRebootPackages = true;
                                }
                                // hasPackagesNeedToContinue is set only for non-Forced entries
                                // outside contract mode, which with the filter above means Delayed
                                // packages.
                                if(updt.Package.Reboot.Type != RebootType.Forced && !isForContract) {
                                    hasPackagesNeedToContinue = true;
                                }
                            }
                        }
                    }
                    
                    // Outside Admin mode, a selection holding both Forced and Delayed visible
                    // packages throws. The outer handler turns that into the COM-derived error
                    // result.
                    if(requestXml.InstallMode.Value != DownloadAndInstallRequest.InstallModes.Admin && hasRebootPackages && hasPackagesNeedToContinue) {
                        LogUtil.Logger.Info("Continue installation is disabled - contains both reboot and no-reboot packages.");
                        throw new InvalidOperationException("Error. Cannot mix reboots and no reboots together when Continue-Installation is disabled.");
                    }

                    udOutString += "\r\n</Updates>";

                    var outDoc = new System.Xml.XmlDocument();
                    try
                    {
                        // The report is parsed back from the text built above. Ids are inserted
                        // unescaped, so an id containing markup characters fails here; the failure
                        // is logged and rethrown.
                        outDoc.LoadXml(udOutString);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("got exception when generating update report: " + ex.Message);
                        throw ex;
                    }

                    var rebootUpdates = outDoc.GetElementsByTagName("Update");

                    foreach (System.Xml.XmlElement rub in rebootUpdates)
                    {
                        // Collects the Id text of every Update element into the set. Example: A
                        // (Forced) and B (Delayed) in Admin mode give {A, B}.
                        rebootUpdateIds.UnionWith(rub.GetElementsByTagName("Id").Cast<System.Xml.XmlElement>().Select(xmlEle => xmlEle.InnerText));
                    }

                    if(hasRebootPackages) {
                        // RebootRequired is marked true only when a Forced package is present, and
                        // its set also contains the Delayed ids.
                        response.RebootRequired = (true, rebootUpdateIds);
                    }
                    // End of Check and generate reboot package details

                    //Display a pop-up dialog for user-selectable update packages.
                    if (requestXml.InstallMode.Value == DownloadAndInstallRequest.InstallModes.User && requestXml.SelectIndividually.Value && !requestXml.SelectForContractForce.Value)
                    {
                        // Counts visible Delayed packages that lack "is_deadline_soon". The same
                        // boolean is passed as both trailing popup flags.
                        var hasRebootDelayedPackage = availableupdateList.Any(r => (r.Value.Package.Restriction.Length == 0 || !r.Value.Package.Restriction.Contains("is_hidden"))
                                                    && r.Value.Package.Reboot.Type == RebootType.Delayed && !r.Value.Package.Restriction.Contains("is_deadline_soon"));
                        SavePopMessageBoxResult((int)IsContinueAfterPopNotifyMessageBox(requestXml.IdsToUpdate.Value, false, hasRebootDelayedPackage, hasRebootDelayedPackage));

                        // The check reads the static MessageBoxResult rather than the value just
                        // returned. Anything but OK_YES or NO_Cancel saves UnExpected and returns
                        // error 65519 without installing.
                        var result = UpateTaskListDataBase.MessageBoxResult;
                        if ((result != SUMessageBox.Win32DialogResult.OK_YES) && (result != SUMessageBox.Win32DialogResult.NO_Cancel))
                        {
                            LogUtil.Logger.Info("Message Box is closed without taking any action.");
                            SavePopMessageBoxResult((int)SUMessageBox.Win32DialogResult.UnExpected);
                            response.Result = new DownloadAndInstallResponse.DetailedResult()
                            {
                                EngineResult = new EngineResult()
                                {
                                    Status = "Failure",
                                    Error = new Error()
                                    {
                                        ErrorCode = 65519,
                                        ErrorMessage = "Neither \"Install\" nor \"Postpone\" button was pressed on the pop-up dialog.",
                                    },
                                },
                            };
                            return new Tuple<DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.InstallThreadStatus>(response, null);
                        }
                    }
                    // End of Display a pop-up dialog for user-selectable update packages.

                    try
                    {
                        if (requestXml.InstallMode.Value == DownloadAndInstallRequest.InstallModes.User && requestXml.SelectIndividually.Value)
                        {
                            // The button-click metric is recorded only for user-mode individual
                            // selection.
                            Tvsu.Util.MetricCollectionSub.ClickEvritraSystemUpdateButton();
                        }

                        //Prepare parameters
                        var systemInProcessCmd = VantageSystemInProcessCommand.AC_Prefetch;
                        // Command choice: AC_Prefetch by default, and AC_BIOSUpdate for
                        // contract-force. Both apply only when SelectIndividually is set;
                        // otherwise AC_Install is used.
                        if (requestXml.SelectForContractForce.Value)
                        {
                            systemInProcessCmd = VantageSystemInProcessCommand.AC_BIOSUpdate;
                        }
                        systemInProcessCmd = requestXml.SelectIndividually.Value ? systemInProcessCmd : VantageSystemInProcessCommand.AC_Install;
                        requestXml.SystemInProcessCmd = (systemInProcessCmd, ClientIdUpdateCondition.Always);

                        // Ids are joined with the "%3B" separator, so A and B give "-p A%3BB".
                        // Individual selection adds "-c t" and "-i 1", a trigger type adds "-e"
                        // with its name, and contract-force adds "-fr".
                        var parameters = new List<string> { "-s 1111", "-p", string.Join("%3B", requestXml.UpdateId.Value)};
                        if (requestXml.SelectIndividually.Value)
                        {
                            parameters.Add("-c t");
                            parameters.Add("-i 1");
                        }
                        if (requestXml.TriggerType.Value.HasValue)
                        {
                            parameters.Add("-e " + requestXml.TriggerType.Value.Value.ToString());
                        }
                        if (requestXml.SelectForContractForce.Value)
                        {
                            parameters.Add("-fr");
                        }

                        var app = new AddinMain();
                        if (requestXml.SelectIndividually.Value)
                        {
                            // Individual selection calls the program directly. Otherwise the
                            // waiter below blocks until the prefetch session is found or the
                            // installer reports it is busy.
                            app.CallProgram_DownloadAndInstallUpdatesHandleResult(parameters);
                        }
                        else
                        {
                            //Check and wait for the async prefetching is finished and specified prefetchTaskStringID is in prefetchTaskList, or SystemUpdate installer is busy and cannot continue.
                            PrefetchSessionWaiter prefetchSessionWaiter = new PrefetchSessionWaiter(prefetchSessionId, app, parameters, data => { intermediateResponseFunction?.Invoke(data.toResponse()); });
                            // Intermediate data from the waiter is forwarded to the caller's
                            // callback when one was given, and ExecuteMore raises the install
                            // event once the wait succeeds.
                            prefetchSessionWaiter.ExecuteMore = () => { instance_InstallEvent(wrappedClose, EventArgs.Empty); };
                            if (requestXml.SelectForContractForce.Value)
                            {
                                try
                                {
                                    // For contract-force requests an exception is stored as error
                                    // 305 on the waiter's intermediate event and not rethrown. In
                                    // other modes it falls to the generic catch and becomes error
                                    // 76.
                                    prefetchSessionWaiter.CheckAndWaitForResult(inProcessCmd: null);
                                }
                                catch (Exception ex)
                                {
                                    prefetchSessionWaiter.Result.intermediateEvent.Value.EngineResult.Error = new Error { ErrorCode = 305, ErrorMessage = "Got exception during consumer bios posting with Vantage: " + ex.Message };
                                }
                            }
                            else
                            {
                                prefetchSessionWaiter.CheckAndWaitForResult();
                            }
                        }
                        InstallThreadStatus progressThreadStatus = null;
                        while (Tvt.Util.IniPropertyAccessor.IsJumpGuide())
                        {
                            Task.Delay(3000).Wait();
                        }

                        if (isForContract)
                        {
                            // Unless UpdateId equals the all-updates marker string, every queued
                            // task whose id contains none of the requested ids is set to
                            // NoLongerNeeded before the install.
                            if (requestXml.UpdateId.GetValueOrDefault(string.Empty) != "%23EvritraUpdateAll%23")
                            {
                                UpateTaskListDataBase.Instance.updateTaskList.ForEach(task =>
                                        {
                                            if (!requestXml.UpdateId.Value.Any(updateId => task.UpdateId.Contains(updateId)))
                                            {
                                                task.Status = Tvsu.Engine.UpdateTaskStatus.NoLongerNeeded;
                                            }
                                        });
                            }
                            // Contract installs run in process on a ProgressThread locked to the
                            // contract-force update source.
                            progressThreadStatus = new ProgressThread(sessionId, updateSource: UpdateSource.SystemUpdateForContractForce).StartMultiInstallInProcess();
                        }
                        else
                        {
                            if (requestXml.UpdateId.GetValueOrDefault(string.Empty) != "%23EvritraUpdateAll%23")
                            {
                                UpateTaskListDataBase.Instance.updateTaskList.ForEach(task =>
                                {
                                    if (!requestXml.UpdateId.Value.Any(updateId => task.UpdateId.Contains(updateId)))
                                    {
                                        task.Status = Tvsu.Engine.UpdateTaskStatus.NoLongerNeeded;
                                    }
                                });
                            }
                            // Defer is offered only when the defer limit is above zero. Later is
                            // always offered, and the install runs in controller mode.
                            var isSupportDefer = GarneVel.SystemUpdateAddin.Defer.DeferUpdatesAgent.Instance.DeferLimit.GetValueOrDefault(0) > 0;
                            var isSupportLater = true;

                            progressThreadStatus = new ProgressThread(sessionId).StartMultiInstallInProcess(isSupportDefer, isSupportLater, isForController: true);
                        }

                        //Obtain reboot required per install of each updated.                       
                        
                        

                        if (!requestXml.SelectIndividually.Value && !(progressThreadStatus.er == (int)ErrorCode.ER_OK && progressThreadStatus.il == (int)InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall))
                        {                            
                            // For non-individual requests, any outcome other than ER_OK with
                            // UserAgreeInstall clears the reboot flag but keeps the id set.
                            // Individual requests keep the flag set earlier.
                            response.RebootRequired = (false, rebootUpdateIds);
                        }

                        // Success is reported once the install call returns, whatever il code it
                        // produced. The status itself is returned alongside in the tuple.
                        response.Result = new DownloadAndInstallResponse.DetailedResult()
                        {
                            EngineResult = new EngineResult()
                            {
                                Status = "Success",
                                Error = new Error()
                                {
                                    ErrorCode = 0,
                                    ErrorMessage = "",
                                },
                            },
                        };

                        return new Tuple<DownloadAndInstallResponse, InstallThreadStatus>(response, progressThreadStatus);
                    }
                    catch (TimeoutException ex)
                    {
                        // Timeouts bypass the generic error-76 mapping below and reach the caller.
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        response.Result = new DownloadAndInstallResponse.DetailedResult()
                        {
                            EngineResult = new EngineResult()
                            {
                                Status = "Failure",
                                Error = new Error()
                                {
                                    ErrorCode = 76,
                                    ErrorMessage = ex.Message,
                                },
                            },
                        };
                        return new Tuple<DownloadAndInstallResponse, InstallThreadStatus>(response, null);
                    }
                    finally
                    {
                        // The finally resets installer command arguments on every exit from the
                        // inner try. Earlier returns, such as the 65519 popup case, do not pass
                        // through it.
                        UpateTaskListDataBase.Instance.ResetInstallerCmdArgs();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // The original exception message is dropped. The error comes from the COM
                    // CheckInsufficientPowerContidion result, which is read from the SettingJSON
                    // element of the first returned Result's XML.
                    var resultXml = InvokeCOMMethodHelper.CreateInstance(CLSIDs.UACControllerCOM)
                                                         .InvokeCOMMethod("CheckInsufficientPowerContidion")["Result"][0].XMLOuterXML;

                    var success = new System.Xml.XmlDocument();
                    success.LoadXml(resultXml);

                    var info = JsonConvert.DeserializeObject<InvalidOperationResult>(success.GetElementsByTagName("SettingJSON")[0].InnerText);
                    
                    // A Succeed value of true maps to error 65519 and false to 1522. The message
                    // is the COM-provided ExceptionMessage.
                    return new Tuple<DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.InstallThreadStatus>(new DownloadAndInstallResponse
                    {
                        Result = new DownloadAndInstallResponse.DetailedResult()
                        {
                            EngineResult = new EngineResult()
                            {
                                Status = "Failure",
                                Error = new Error()
                                {
                                    ErrorCode = info.Succeed ? 65519 : 1522,
                                    ErrorMessage = info.ExceptionMessage,
                                },
                            },
                        }
                    }, null);
                }
            });
        }

        public SUMessageBox.Win32DialogResult IsContinueAfterPopNotifyMessageBox(string[] updatelist, Dictionary<string, Update> AvailableupdateList, bool supportDefer = false, string appName = null, bool detectDND = false,
            bool supportLater = false, bool autoClose = true, bool onlyShowRebootPackage = true)
        {
            // The message text, title, security-only flag and reboot time are built from the defer
            // agent's time, limit and counter together with the NoReboot field. All agent values
            // are null when no defer agent exists.
            uint? defercounter = _DeferUpdatesAgent?.GetDeferCounter();
            (var messageBoxText, var messageBoxTitle, var isOnlySecuirtyPackage, var rebootTime) = 
                Tvsu.Util.NotificationManager.GetUpdateMessage(updatelist, AvailableupdateList, supportDefer, supportLater,
                    _DeferUpdatesAgent?.DeferTime, _DeferUpdatesAgent?.DeferLimit,
                    defercounter, onlyShowRebootPackage, NoReboot);
            return this.ShowPopup(supportDefer, supportLater, messageBoxText, messageBoxTitle, appName, detectDND,
                autoClose, isOnlySecuirtyPackage, rebootTime);
        }

        /// <summary>
        /// Button sets: Later without defer gives YesNoCancel. Defer gives YesNo, or OK alone once
        /// the defer attempt value is zero or below. Neither gives OKCancel. Defer wins over Later
        /// when both are set, and a null attempt value keeps YesNo.
        /// </summary>
        private MessageBoxButtons GetPopupButtonOption(bool supportDefer, bool supportLater)
        {
            var buttonOption = MessageBoxButtons.OKCancel;
            var deferAttempt = _DeferUpdatesAgent?.GetDeferAttempt();

            if (supportLater && !supportDefer)
            {
                buttonOption = MessageBoxButtons.YesNoCancel;
            }
            else if(supportDefer)
            {
                buttonOption = MessageBoxButtons.YesNo;
                if (deferAttempt.HasValue && deferAttempt.Value <= 0)
                {
                    buttonOption = MessageBoxButtons.OK;
                }
            }

            return buttonOption;
        }

        /// <summary>
        /// Returns false for a missing file. Only a TrustStatus of Trusted counts; every other
        /// status returns false.
        /// </summary>
        public static bool ValidateEvritraSignature(string file)
        {
            bool ret = false;

            if (System.IO.File.Exists(file))
            {
                var status = FileValidator.GetTrustStatus(file);
                ret = (status == TrustStatus.Trusted);
            }

            return ret;
        }

        /// <summary>
        /// Shape of the SettingJSON payload returned by the COM power-condition query. Succeed
        /// chooses between error codes 65519 and 1522.
        /// </summary>
        private class InvalidOperationResult
        {
            public bool Succeed { get; set; }
            public string ExceptionMessage { get; set; }
        }
    }
}
