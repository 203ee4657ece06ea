/*
 * Handles control requests, power events and progress callbacks for the update agent. A control
 * request is dispatched by its type string to the plugin controller's cancel, pause or resume
 * calls, and the outcome is written into a ControlUpdateResponse. Suspend and resume handlers
 * cancel or restart work according to the stage stored in UpateTaskListDataBase. Search, detect,
 * download and install callbacks each turn engine progress into a Response, cache it under
 * _currentStatusResponseLock and forward it to whichever delegate was registered for that flow.
 * UnloadAddin and CancelKeepAlive share a chain of guards that must all be clear before the add-in
 * is released or its keep-alive dropped.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Common.tvt_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.GeneralService;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.CosmosRLG;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using ConfigScheduledTask;
using GarneVel.SystemUpdateAddin.Dock;
using System.Diagnostics;
using Tvsu.Engine;
using Tvsu.Logic;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Maps requestXml.control.type to a plugin controller action and fills
        /// exitresponse.controlreturn with the same type string and Success or Failure. A null
        /// request, or a type matching no case, returns a response whose controlreturn is left
        /// unset. Any exception is logged at Info level and not rethrown, so the caller always gets
        /// a response object, possibly only partly filled.
        /// </summary>
        public ControlUpdateResponse SystemUpdate_ControlUpdateProgress(ControlUpdateRequest requestXml)
        {
            ControlUpdateResponse exitresponse = new ControlUpdateResponse();
            try
            {
                if (null != requestXml)
                {
                    ControlReturn controlreturn = new ControlReturn();
                    bool result = false;
                    switch (requestXml.control.type)
                    {
                        case "CancelSearch":
                            // Flagging a cancel that arrives during the checking stage lets the
                            // parameterless SendSystemUpdateStatusResponse later rewrite a cached
                            // resolvedependency status to the SearchCancel code.
                            if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.checking.ToString())
                            {
                                IsCancelingWhenChecking = true;
                                LogUtil.Logger.Info("IsCancelingWhenChecking set true!");
                            }
                            Tvsu.Logic.PluginController.Instance.Cancel("Search");
                            controlreturn.type = "CancelSearch";
                            // CancelSearch reports Success in every case, because the value
                            // returned by Cancel("Search") is not read.
                            controlreturn.Status = Result.Success.ToString();
                            exitresponse.controlreturn = controlreturn;
                            // Resetting the session id to 0 and storing a Success result with null
                            // UpdateInfo replaces any earlier stored check result.
                            UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(0);
                            UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(new CheckForUpdatesResult()
                            {
                                Status = Convert.ToUInt32(ProgressThread.ResultStatus.Success).ToString(),
                                UpdateInfo = null
                            });
                            break;
                        case "PauseDownload":
                            result = Tvsu.Logic.PluginController.Instance.PauseDownload();
                            controlreturn.type = "PauseDownload";
                            controlreturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            exitresponse.controlreturn = controlreturn;
                            break;
                        case "ResumeDownload":
                            result = Tvsu.Logic.PluginController.Instance.ResumeDownload();
                            controlreturn.type = "ResumeDownload";
                            controlreturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            exitresponse.controlreturn = controlreturn;
                            break;
                        case "CancelDownload":
                            result = Tvsu.Logic.PluginController.Instance.Cancel("Download");
                            controlreturn.type = "CancelDownload";
                            controlreturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            exitresponse.controlreturn = controlreturn;
                            // Stage and status list are reset only when the cancel succeeded; a
                            // failed cancel leaves the stored download state as it was.
                            if (result)
                            {
                                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.Idle);
                                UpateTaskListDataBase.Instance.ClearUpdateStatusList();
                            }
                            // Blocks the calling thread, polling every 100 ms, until
                            // GetInstanceRunningValue reports false, so the response is returned
                            // only after the running instance has stopped; the loop has no
                            // timeout.
                            while (GetInstanceRunningValue())
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            break;
                        case "InstallCancel":
                            result = Tvsu.Logic.PluginController.Instance.Cancel("Install");
                            controlreturn.type = "InstallCancel";
                            controlreturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            exitresponse.controlreturn = controlreturn;
                            // Same 100 ms wait as CancelDownload, but here the task stage and
                            // status list are not reset.
                            while (GetInstanceRunningValue())
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            break;
                        case "CloseUI":
                            result = Tvsu.Logic.PluginController.Instance.Cancel("CloseUI");
                            controlreturn.type = "CloseUI";
                            controlreturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            exitresponse.controlreturn = controlreturn;
                            break;
                    }
                }

            }
            catch (System.Exception exMy)
            {
                LogUtil.Logger.Info(String.Format("Exception while handling ControlUpdateProgress contract request.\r\n{0}\r\n exception info:{1}", requestXml, exMy.ToString()));
            }

            return exitresponse;
        }

        /// <summary>
        /// Runs on system suspend. It starts install detection with
        /// SystemUpdate_DetectInstallCallBack, marks the environment as suspended and not resumed,
        /// then acts on the stored stage. Downloading cancels the download and resolvedependency
        /// cancels the search, both clearing the running-instance flag. Installing is left to run
        /// but sets IsSuspendWhenInstall, which makes HandleResumeEvent return early. Any other
        /// stage only updates the flags.
        /// </summary>
        public void HandleSuspendEvent()
        {
            try
            {
                LogUtil.Logger.Info("HandleSuspendEvent");
                UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack);

                var currentStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                LogUtil.Logger.Info("HandleSuspendEvent - current stage is " + currentStage);
                // IsSuspendWhenInstall is cleared first so a value left from an earlier suspend
                // survives only when the current stage is installing.
                Tvsu.Environment.EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                Tvsu.Environment.EnvironmentManager.Instance.IsSystemSuspend = true;
                Tvsu.Environment.EnvironmentManager.Instance.IsSystemResume = false;

                if (UpdateTaskStage.downloading.ToString() == currentStage)
                {
                    Tvsu.Logic.PluginController.Instance.Cancel("Download");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.resolvedependency.ToString() == currentStage)
                {
                    Tvsu.Logic.PluginController.Instance.Cancel("Search");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.installing.ToString() == currentStage)
                {
                    Tvsu.Environment.EnvironmentManager.Instance.IsSuspendWhenInstall = true;
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("Exception: SystemUpdateAgent-HandleSuspendEvent " + exp.Message);
            }
        }

        /// <summary>
        /// Runs on system resume. It records the resume time, waits, and then, unless an instance
        /// is already running, sets a launch mode if none exists, requests keep-alive and awaits
        /// CheckUpdateTasklist(null). Because it is async void the caller cannot await it. The
        /// trailing flag reset, CancelKeepAlive and UnloadAddin run after the try whether the
        /// update check finished or threw, but not after either early return.
        /// </summary>
        public async void HandleResumeEvent()
        {
            try
            {
                Tvsu.Environment.EnvironmentManager.Instance.IsSystemSuspend = false;
                Tvsu.Environment.EnvironmentManager.Instance.IsSystemResume = true;
                Tvsu.Environment.EnvironmentManager.Instance.ResumeDateTime = DateTime.Now;
                LogUtil.Logger.Info("HandleResumeEvent");
                // An install interrupted by suspend returns here before any wait, so the flag
                // reset, keep-alive release and unload at the end are skipped as well.
                if (Tvsu.Environment.EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    return;
                }
                if (IsVantageRunning() || Tvsu.Util.Tools.IsVantage3Running())
                {
                    // should wait some time for other stuff when system resume because network could not be connected immediately when system resume. 
                    System.Threading.Thread.Sleep(5 * 1000);
                }
                else
                {
                    // When neither IsVantageRunning nor IsVantage3Running reports true the wait is
                    // 120 seconds instead of 5. Both sleeps use Thread.Sleep before the first
                    // await, so they block the thread that called this method.
                    System.Threading.Thread.Sleep(120 * 1000);
                }

                // With an instance already running this returns before the trailing cleanup, so
                // the running-instance flag is left set and no unload is attempted.
                if (Get_IsInstancesRunning())
                {
                    LogUtil.Logger.Info("HandleResumeEvent - Instances is running!");
                    return;
                }

                // An existing LaunchMode is kept; only a null or empty one is set to the
                // SystemResume trigger name.
                if (string.IsNullOrEmpty(Tvsu.Util.MetricEventFactory.LaunchMode))
                {
                    // Setting LaunchMode for system resume
                    Tvsu.Util.MetricEventFactory.LaunchMode = Tvsu.Util.MetricEventFactory.Constants.Trigger.SystemResume.ToString();
                }
                // Keep-alive is requested before the awaited check and released by CancelKeepAlive
                // after it, subject to that method's guards.
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.RequestKeepAlive();
                await CheckUpdateTasklist(null);
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Error("Exception: SystemUpdateAgent-HandleResumeEvent " + exp.Message);
            }
            // This cleanup runs after both the normal and the exception path of the try block.
            LogUtil.Logger.Info("HandleResumeEvent - Set IsInstancesRunning as false");
            Set_IsInstancesRunning(false);
            CancelKeepAlive();
            UnloadAddin();
        }

        /// <summary>
        /// Exits the add-in host only when no guard blocks it, checked in order: a third request
        /// running, _isDelayedRestartRunning, a running instance, and, unless forContract is true,
        /// IsVantageRunning or IsVantage3Running returning true. Returns true only after
        /// AddinEnvironment.Exit has been called; any blocking guard or exception returns false.
        /// </summary>
        public bool UnloadAddin(bool forContract = false)
        {
            try
            {
                // For a "GetAvailableUpdate" request received from Vantage; means that it must not unload plugin
                bool isThirdRequestRunning = ContractAgent.CheckThirdRequestRunning();

                if (isThirdRequestRunning)
                {
                    return false;
                }

                if (_isDelayedRestartRunning == true)
                {
                    LogUtil.Logger.Info("The delayed restart is running, not to unload plugin");
                    return false;
                }

                if (GetInstanceRunningValue())
                {
                    LogUtil.Logger.Info("Could not Unload the Addin, there is an instance running");
                    return false;
                }
                if (!forContract)
                {
                    if (IsVantageRunning() || Tvsu.Util.Tools.IsVantage3Running())
                    {
                        return false;
                    }
                }
                LogUtil.Logger.Info("Unload SystemUpdatePlugin");
                // isThirdRequestRunning is always false at this point, since a true value returned
                // earlier.
                LogUtil.Logger.Info($"CheckThirdRequestRunning: {isThirdRequestRunning}");
                AddinEnvironment.Exit();
                return true;
            }
            catch (System.Exception exMy)
            {
                LogUtil.Logger.Error("Exception is generated when UnloadPlugin : " + exMy.Message);
                return false;
            }
        }

        /// <summary>
        /// Releases keep-alive using the same third-request, delayed-restart and running-instance
        /// guards as UnloadAddin, plus a check of DockAutoUpdate.isDockWMIRunning, but without the
        /// process checks or a forContract switch. Returns true only when
        /// AddinEnvironment.CancelKeepAlive was called.
        /// </summary>
        public bool CancelKeepAlive()
        {
            try
            {
                // For a "GetAvailableUpdate" request received from Vantage; means that it must not unload plugin
                bool isThirdRequestRunning = ContractAgent.CheckThirdRequestRunning();

                if (isThirdRequestRunning)
                {
                    return false;
                }

                if (_isDelayedRestartRunning == true)
                {
                    LogUtil.Logger.Info("The delayed restart is running, not to CancelKeepAlive addin");
                    return false;
                }

                // The dock flag is read under DockAutoUpdate.isDockWMILock, and the lock is
                // released again before the running-instance check.
                lock (DockAutoUpdate.isDockWMILock)
                {
                    if (DockAutoUpdate.isDockWMIRunning)
                    {
                        LogUtil.Logger.Info("Dock WMI function is running, not to CancelKeepAlive addin");
                        return false;
                    }
                }

                if (GetInstanceRunningValue())
                {
                    LogUtil.Logger.Info("Could not CancelKeepAlive the Addin, there is an instance running");
                    return false;
                }
                LogUtil.Logger.Info("Cancel keepalive SystemUpdateAddin");
                LogUtil.Logger.Info($"CheckThirdRequestRunning: {isThirdRequestRunning}");
                AddinEnvironment.CancelKeepAlive();
                return true;
            }
            catch (System.Exception exMy)
            {
                LogUtil.Logger.Error("Exception is generated when CancelKeepAlive : " + exMy.Message);
                return false;
            }
        }

        /// <summary>
        /// These factories build a new agent or reader with new wrapper dependencies on every call;
        /// none of them caches its result.
        /// </summary>
        private DeferUpdatesAgent CreateDeferAgent() => DeferUpdatesAgent.Create(new EnvironmentUtilitiesWrapper());
        private IADPolicyAgentWrapper CreateADPolicyAgentWrapper() => new ADPolicyAgentWrapper(new RegistryHelper());
        private ScheduleUpdateBaseAgent CreateScheduleAgent() => ScheduleUpdateBaseAgent.Create(new EnvironmentUtilitiesWrapper());
        private ScheduleUpdateXMLReader CreateScheduleXMLReader()
        {
            var fileWrapper = new FileWrapper();
            var scheduleXML = new ConfigScheduleTaskSubscription();
            return new ScheduleUpdateXMLReader(fileWrapper, Tvsu.Environment.EnvironmentManager.Instance, scheduleXML);
        }
        private IScheduleUpdateActiveHours CreateScheduleUpdateActiveHours()
        {
            var regHelper = new RegistryHelper();
            var scheduleWrapper = new Tool_ScheduleWrapper();
            return new ScheduleUpdateActiveHours(regHelper, scheduleWrapper);
        }

        /// <summary>
        /// Returns true when at least one process with the hard-coded name exists; if enumerating
        /// processes throws, the error is logged and false is returned.
        /// </summary>
        private bool IsVantageRunning()
        {
            try
            {
                Process[] aProcess = Process.GetProcessesByName("Evritra.Discovery");
                if (aProcess != null && aProcess.Length >= 1)
                {
                    return true;
                }
            }
            catch (System.Exception exMy)
            {
                LogUtil.Logger.Error("Exception is generated when UnloadPlugin : " + exMy.Message);
            }

            return false;
        }

        /// <summary>
        /// A non-empty SimulatedUapVersion overrides the lookup and is returned for any familyName.
        /// Otherwise the version comes from the installed package found for familyName; when none
        /// is found or the lookup throws, an empty string is returned.
        /// </summary>
        private string GetCurrentUWPVersion(string familyName)
        {
            if ((Tvsu.Environment.EnvironmentManager.Instance.SimulatedUapVersion != string.Empty) && (Tvsu.Environment.EnvironmentManager.Instance.SimulatedUapVersion != null))
            {
                return Tvsu.Environment.EnvironmentManager.Instance.SimulatedUapVersion;
            }
     
            string uap_version = "";
            try
            {
                var packageLocator = new Tvt.DataTypes.PackageLocator();
                var allInstalledPackageInfo = packageLocator.GetInstalledPackagesByFmailyName(familyName);

                if (allInstalledPackageInfo != null)
                {
                    uap_version = allInstalledPackageInfo.AppVersion.ToString();
                }

            }
            catch (Exception Ex)
            {
                LogUtil.Logger.Error("Failed to get " + familyName + " version," + Ex.Message);
            }
            return uap_version;
        }
        /// <summary>
        /// Tries three package family names in order and stops at the first that yields a version;
        /// isForEnterprise becomes true only when UAP_VANTAGE_LE_FAMILYNAME supplied it. For
        /// example, empty results for the first two and a version for the third return that version
        /// with the flag true; all three empty return an empty string with the flag false. A set
        /// SimulatedUapVersion satisfies the first lookup, so the flag stays false.
        /// </summary>
        private string GetCurrentVantageVersion(ref bool isForEnterprise)
        {
            isForEnterprise = false;
            string uap_version = string.Empty;
            uap_version = GetCurrentUWPVersion(UAP_FAMILYNAME);
            if (string.IsNullOrEmpty(uap_version))
            {
                uap_version = GetCurrentUWPVersion(UAP_FAMILYNAME_BETA);
                if (string.IsNullOrEmpty(uap_version))
                {
                    uap_version = GetCurrentUWPVersion(UAP_VANTAGE_LE_FAMILYNAME);
                    if (!string.IsNullOrEmpty(uap_version))
                    {
                        isForEnterprise = true;
                    }
                }
            }
            return uap_version;
        }

        /// <summary>
        /// Builds the callback that shows the notification dialog for the given updates, records a
        /// click metric, and acts on the result. Only OK_YES makes it return true, after clearing
        /// defer state when SupportDefer is set. Every other result may schedule a later or defer
        /// task, runs CancelScheduleUpdateHandler if one is supplied, and removes the offered
        /// updates from the stored task list before returning false.
        /// </summary>
        private Func<Tvsu.Beans.Update[], bool> GetConfirmCallback(ConfirmOptions confirmOptions)
        {
            return (updates) =>
            {
                var cancelled = false;
                // The ids gathered here feed both the dialog and, on any result other than OK_YES,
                // the removal of those entries from the task list.
                var updateIds = updates.Select(item => item.Id).ToArray();

                SUMessageBox.Win32DialogResult result = IsContinueAfterPopNotifyMessageBox(updateIds, confirmOptions.AvailableUpdateList, confirmOptions.SupportDefer, confirmOptions.AppName, confirmOptions.DetectDND, confirmOptions.SupportLater, confirmOptions.AutoClose, false);

                SendMetricClickRebootNotification(result, confirmOptions.SupportLater);

                if (result == SUMessageBox.Win32DialogResult.OK_YES)
                {
                    if (confirmOptions.SupportDefer)
                    {
                        if (_DeferUpdatesAgent != null)
                        {
                            _DeferUpdatesAgent.Clear();
                        }
                        // The DELETEDEFER argument goes to the scheduled-task configuration in
                        // addition to clearing _DeferUpdatesAgent when one exists.
                        ConfigScheduleTaskSubscription.Execute(new string[] { "DELETEDEFER" });
                    }
                    
                    // The launch with a status parameter happens only when ShowRebootDelayed is
                    // set and GetIsLaunchVantage returns true.
                    if (confirmOptions.ShowRebootDelayed && Tvsu.Engine.UpateTaskListDataBase.Instance.GetIsLaunchVantage())
                    {
                        LaunchVantageWithParameter("evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus");
                    }
                    cancelled = true;
                }
                else
                {
                    // Later chosen by the user creates a defer task when deferral is supported,
                    // otherwise a later task; Timeout_Later always creates a later task;
                    // Timeout_Cancel creates nothing.
                    if (result == SUMessageBox.Win32DialogResult.Later)
                    {
                        LogUtil.Logger.Info("User selected Later");

                        if (confirmOptions.SupportDefer)
                        {
                            this.CreateDeferTask(true);
                        }
                        else
                        {
                            this.CreateLaterTask();
                        }
                    }
                    else if (result == SUMessageBox.Win32DialogResult.Timeout_Later)
                    {
                        LogUtil.Logger.Info("Dialog auto closed with Later selected");
                        this.CreateLaterTask();
                    }
                    else if (result == SUMessageBox.Win32DialogResult.Timeout_Cancel)
                    {
                        LogUtil.Logger.Info("Dialog auto closed with Cancel selected");
                    }
                    else
                    {
                        LogUtil.Logger.Info("User cancelled installation");
                        // Any remaining result is treated as a user cancel; only CanceledForDND
                        // adds the metric, per-update failure logging and, when _triggerType is
                        // DeferTask, a later task.
                        if (result == SUMessageBox.Win32DialogResult.CanceledForDND)
                        {
                            LogUtil.Logger.Info("Update cancelled as notifications are not allowed.");
                            Tvsu.Util.NewMetricCollection.UpdateCanceledInDNDMode();
                            // Each update is logged as a failed install in the InstallCancel
                            // subphase, recording its id, source, reboot type, version and title.
                            if (updates != null && updates.Length != 0)
                            {
                                Tvsu.Util.KeyProcessLogger.Instance.SetCurrentUpdatePhase(Tvsu.Util.UpdatePhase.Install);
                                Tvsu.Util.KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(Tvsu.Util.UpdateSubPhase.InstallCancel);
                                foreach (Tvsu.Beans.Update update in updates)
                                {
                                    Tvsu.Util.KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                    Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo("The update was canceled because the OS is in Do Not Disturb mode.", null);
                                }
                            }

                            if (_triggerType == TriggerType.DeferTask)
                            {
                                this.CreateLaterTask();
                            }
                        }
                    }
                    // This runs for every result other than OK_YES, timeouts included.
                    if (confirmOptions.CancelScheduleUpdateHandler != null)
                    {
                        confirmOptions.CancelScheduleUpdateHandler();
                    }

                    // there is notificaion message to calculate show count, so we need update available update list to be right, so we call this.
                    Tvsu.Engine.UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(updateIds);
                    // CheckAndNotify runs after the removal, so it works on the reduced list.
                    Tvsu.Engine.UpateTaskListDataBase.Instance.CheckAndNotify();
                }
                return cancelled;
            };
        }

        // Get Available Update
        private void SystemUpdate_GetAvailableUpdateCallBack(Tvsu.Logic.SEARCH_PROGRESS_INFO msg_info)
        {
            // With no get-available-updates delegate registered the progress is dropped entirely,
            // including the status cache update below.
            if (_getavailableupdatesdelegate == null)
            {
                return;
            }

            try
            {
                var searchProgress = new SearchProgressResponse();
                searchProgress.CurrentStep = msg_info.CurrentStep.ToString();
                var respSearchProgress = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Percentage = msg_info.Percentage,
                    Payload = searchProgress.ToJson(),
                    Type = ResponseType.Progress
                };
                
                // The same progress is cached as the general status response and also sent to the
                // delegate, whose payload holds only the current step.
                SendSystemUpdateStatusResponse(PROGRESS_TYPE.SearchProgress, msg_info.Percentage.ToString(), searchProgress, null, null);
                _getavailableupdatesdelegate(respSearchProgress);
            }
            catch (Exception exMy)
            {
                // Any error while building or sending is discarded without logging.
                return;
            }
        }

        private void SystemUpdate_DetectInstallCallBack(int percentage, bool isReport)
        {
            try
            {
                // Detect-install progress updates the status cache only when isReport is true;
                // otherwise the call does nothing.
                if (isReport)
                {
                    SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.DetectInstallProgress, percentage.ToString(), null, null, null);
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Info("Exception: SystemUpdate_DetectInstallCallBack " + exp.Message);
            }
        }
        /// <summary>
        /// Send system update status response to Vantage.
        /// </summary>
        public void SendSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress, DownloadProgressResponse downloadprogress, InstallProgressResponse installprogress)
        {
            try
            {
                SystemUpdateStatusResponse statusresponse = new SystemUpdateStatusResponse();
                // ConstructSystemUpdateStatusResponse builds the status from whichever progress
                // object was passed, replacing the empty object created on the line above.
                statusresponse = ConstructSystemUpdateStatusResponse(progresstype, Percentage, searchprogress, downloadprogress, installprogress, null);

                var info = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Percentage = int.Parse(Percentage),
                    Payload = statusresponse.ToJson(),
                    Type = ResponseType.Progress
                };

                // The cache is refreshed every time, but it is pushed to the status delegate here
                // only while _IsReportProgress is true; otherwise it stays cached until the
                // parameterless overload sends it.
                SetCurrentStatusResponse(info);

                if (_IsReportProgress == true)
                {
                    SendSystemUpdateStatusResponse();
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Info("Exception: SendSystemUpdateStatusResponse " + exp.Message);
            }
        }

        private void ResetCurrentStatusResponse()
        {
            // These three accessors guard _currentStatusResponse with _currentStatusResponseLock,
            // the same lock the parameterless sender holds while adjusting and sending the cached
            // response.
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = null;
            }
        }

        private void SetCurrentStatusResponse(Response value)
        {
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = value;
            }
        }

        private Response GetCurrentStatusResponse()
        {
            lock (_currentStatusResponseLock)
            {
                return _currentStatusResponse;
            }
        }

        /// <summary>
        /// Send system update status response to Vantage.
        /// </summary>
        public void SendSystemUpdateStatusResponse()
        {
            try
            {
                // Nothing is sent when no status delegate is registered or nothing is cached; the
                // lock keeps the cached response from being replaced while it is being adjusted
                // and sent.
                if (_systemupdatestatusdelegate != null)
                {
                    lock (_currentStatusResponseLock)
                    {
                        if (_currentStatusResponse != null)
                        {
                            // While a cancel that began during checking is flagged, a cached
                            // resolvedependency status is rewritten with the SearchCancel code,
                            // and the cached payload itself is changed, so later sends of the same
                            // response keep that code.
                            if (IsCancelingWhenChecking == true)
                            {
                                SystemUpdateStatusResponse tempresponse = Serialization<SystemUpdateStatusResponse>.FromJson(_currentStatusResponse.Payload);
                                if (tempresponse != null)
                                {
                                    if (tempresponse.status == UpdateTaskStage.resolvedependency.ToString())
                                    {
                                        tempresponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.SearchCancel).ToString();
                                        _currentStatusResponse.Payload = tempresponse.ToJson();
                                    }
                                }
                            }

                            // The delegate runs while the lock is held, so
                            // SetCurrentStatusResponse calls from other threads wait until it
                            // returns.
                            _systemupdatestatusdelegate(_currentStatusResponse);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.Logger.Info("Exception: SendSystemUpdateStatusResponse NoArgs" + exp.Message);
            }
        }

        /// <summary>
        /// Send a progress message response to Vantage.
        /// </summary>
        public void SendProgressMsgIfInstanceIsRunning(Action<Response> intermediateResponseFunction, MSG_TYPE msgtype)
        {
            // Sends one fixed progress message at 100 percent whose payload is a data-type
            // constant, not serialized progress: search progress for GetAvailableUpdate, download
            // progress for DownloadAndInstall, and search progress plus a log line for any other
            // type. A null function makes this a no-op.
            if (intermediateResponseFunction == null)
            {
                return;
            }

            try
            {
                string responsepayload = String.Empty;
                switch (msgtype)
                {
                    case MSG_TYPE.GetAvailableUpdate:
                        responsepayload = ContractConstants.Get.DataTypeSearchProgress;
                        break;
                    case MSG_TYPE.DownloadAndInstall:
                        responsepayload = ContractConstants.Get.DataTypeDownloadProgress;
                        break;
                    default:
                        responsepayload = ContractConstants.Get.DataTypeSearchProgress;
                        LogUtil.Logger.Info("error msgtype " + msgtype.ToString());
                        break;
                }
                var info = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Percentage = 100,
                    Payload = responsepayload,
                    Type = ResponseType.Progress
                };

                intermediateResponseFunction(info);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception: SendProgressMsgIfInstanceIsRunning " + e.Message);
            }
        }

        // download progress callback
        private void SystemUpdate_DownloaderAndInstallCallBack(Tvsu.Logic.DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info)
        {
            // With no download-and-install delegate registered the callback does nothing,
            // including the status cache update.
            if (_downloadandinstalldelegate == null)
            {
                return;
            }

            int percentage = 0;
            DownloadProgressResponse downloadprogress = null;
            InstallProgressResponse installprogress = null;
            string responsepayload = String.Empty;
            string responsetype = String.Empty;
            PROGRESS_TYPE progresstype = PROGRESS_TYPE.None;

            try
            {
                // The action type decides which progress object is built; download and install
                // each attach the current list from GetUpdateTaskList and take their percentage
                // from their own progress record.
                switch (msg_info.CurrentActionType)
                {
                    case Tvsu.Logic.CURRENT_ACTION_TYPE.DOWNLOAD:
                        progresstype = PROGRESS_TYPE.DownloadProgress;
                        downloadprogress = new DownloadProgressResponse();
                        downloadprogress.DownloadSize = msg_info.DownloadProgress.DownloadSize.ToString();
                        downloadprogress.TotalSize = msg_info.DownloadProgress.TotalSize.ToString();
                        downloadprogress.TotalNumber = msg_info.DownloadProgress.TotalNumber.ToString();
                        downloadprogress.UpdateTaskList = GetUpdateTaskList();
                        responsepayload = downloadprogress.ToJson();
                        responsetype = ContractConstants.Get.DataTypeDownloadProgress;
                        percentage = msg_info.DownloadProgress.Percentage;
                        break;
                    case Tvsu.Logic.CURRENT_ACTION_TYPE.INSTALL:
                        progresstype = PROGRESS_TYPE.InstallProgress;
                        installprogress = new InstallProgressResponse();
                        installprogress.PackageID = msg_info.InstallProgress.PackageID;
                        installprogress.DownloadNumber = msg_info.InstallProgress.DownloadNumber.ToString();
                        installprogress.TotalNumber = msg_info.InstallProgress.TotalNumber.ToString();
                        installprogress.UpdateTaskList = GetUpdateTaskList();
                        responsepayload = installprogress.ToJson();
                        responsetype = ContractConstants.Get.DataTypeInstallProgress;
                        percentage = msg_info.InstallProgress.Percentage;
                        break;
                    // For any other action type the response goes out with percentage 0, an empty
                    // payload and progresstype None.
                    default:
                        LogUtil.Logger.Info("Exception: msg_info.CurrentActionType :" + msg_info.CurrentActionType.ToString());
                        break;
                }
                var info = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Percentage = percentage,
                    Payload = responsepayload,
                    Type = ResponseType.Progress
                };

                // The status cache is updated before the delegate call, so the delegate's Response
                // and the cached status carry the same percentage.
                SendSystemUpdateStatusResponse(progresstype, percentage.ToString(), null, downloadprogress, installprogress);
                _downloadandinstalldelegate(info);
            }
            catch (Exception e)
            {
                // Errors raised while building the progress or calling the delegate are discarded
                // without logging.
                return;
            }
        }
    }
}
