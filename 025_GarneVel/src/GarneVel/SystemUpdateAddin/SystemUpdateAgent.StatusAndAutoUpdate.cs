/*
 * Answers status queries and auto-update requests for the update agent, and carries helpers for
 * logging, networking, metrics and policy checks. A GetStatus call decides whether its caller
 * should get progress reports and binds the stored session to that caller. It then either waits
 * for a running instance or runs a task-list check before building the response. The auto-update
 * entry points start a pre-install search, download and install when the stored task stage is
 * Idle, and resume pending tasks otherwise. Every run is bracketed by a keep-alive request and
 * ends by clearing the instance-running flag. Shared fields such as the GetStatus call count, the
 * progress flag, the status delegate and NoReboot tie these paths together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.Utilities.RpcClients;
using Tvsu.Environment;
using Tvsu.Engine;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json;
using Tvt.Util.Enum;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Nls;
using Tvsu.Util;
using Tvsu.Util.Upgradinator;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.CertificateValidation;
using Com.Evritra.Opendebugmode;
using Evritra.Modern.Utilities.Debug;
using static GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateStatusManager;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Builds one line per update: the title, then the reboot type cast to its integer value,
        /// or "null" when the package has no reboot info. For example, an update titled "BIOS"
        /// whose reboot type value is 3 gives "BIOS[reboot type 3]\r\n". An empty array gives an
        /// empty string.
        /// </summary>
        private string GetUpdateListAsString(Tvsu.Beans.Update[] ups)
        {
            StringBuilder builder = new StringBuilder();
            string sRebootType;
            foreach (Tvsu.Beans.Update up in ups)
            {
                if (up.Package.Reboot != null)
                    sRebootType = ((int)up.Package.Reboot.Type).ToString();
                else
                    sRebootType = "null";

                builder.AppendFormat("{0}[reboot type {1}]\r\n", up.Title, sRebootType);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Each list is logged only when it is non-null. An empty array still logs "length: 0" with
        /// an empty body.
        /// </summary>
        private void LogDownloadAndInstallUpdatesInfo(Tvsu.Beans.Update[] DownloadOnlyList, Tvsu.Beans.Update[] InstallOnlyList, Tvsu.Beans.Update[] DownloadAndInstallList)
        {
            if (DownloadOnlyList != null)
            {
                LogUtil.Logger.Info(string.Format("DownloadOnly update list:\r\nlength: {0}\r\n{1}", DownloadOnlyList.Length, GetUpdateListAsString(DownloadOnlyList)));
            }

            if (InstallOnlyList != null)
            {
                LogUtil.Logger.Info(string.Format("InstallOnly update list:\r\nlength: {0}\r\n{1}", InstallOnlyList.Length, GetUpdateListAsString(InstallOnlyList)));
            }

            if (DownloadAndInstallList != null)
            {
                LogUtil.Logger.Info(string.Format("DownloadAndInstall update list:\r\nlength: {0}\r\n{1}", DownloadAndInstallList.Length, GetUpdateListAsString(DownloadAndInstallList)));
            }
        }

        /// <summary>
        /// Returns null unless auto-update cancel is supported and the schedule status is Idle, or
        /// progress is being reported and the status is DownloadAndInstallCanceled. In those cases
        /// it returns a single option that turns on the schedule-update status check. A null result
        /// means the response is built without options.
        /// </summary>
        private Action<Config.SystemUpdateOptions>[] ConfigGetStatusOptions(bool isReportProgress)
        {
            Action<Config.SystemUpdateOptions>[] options = null;
            if (EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                if (ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.Idle ||
                    (isReportProgress && ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled))
                {
                    options = new Action<Config.SystemUpdateOptions>[] { Config.SystemUpdateOptions.WithCheckScheduleUpdateStatus(true) };
                }
            }

            return options;
        }

        /// <summary>
        /// Get status.
        /// Get status status will return while only while any task exist.
        /// </summary>
        public async Task<SystemUpdateStatusResponse> SystemUpdate_GetStatus(SystemUpdateStatusRequest requestXml, uint sessionId, Action<Response> intermediateResponseFunction)
        {
            // Counts overlapping GetStatus calls. The finally block resets the shared progress
            // flag and delegate only when the last caller leaves, so a call that ends early does
            // not clear state that another caller still relies on.
            _callGetStatusCount++;
            SystemUpdateStatusResponse systemUpdateStatusResponse = new SystemUpdateStatusResponse();
            try
            {
                // A null request skips all work and returns the default, empty response.
                if (requestXml != null)
                {
                    string taskStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                    LogUtil.Logger.Info("Get stage is:" + taskStage);

                    // "true" in any casing turns progress reporting on; any other value leaves it
                    // off here.
                    _IsReportProgress = requestXml.reportProgress.ToUpper() == "TRUE" ? true : false;

                    string strSessionId = UpateTaskListDataBase.Instance.GetUpdateTaskSessionId();

                    bool isError = false;
                    EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isError);

                    // A caller that did not ask for progress still gets it when a task is
                    // mid-stage, or when the stage is Idle but the stored session id equals this
                    // caller's session. For example, with stage Idle, stored id "2" and sessionId
                    // 2, reporting turns on.
                    if (!_IsReportProgress)
                    {
                        if (taskStage == UpdateTaskStage.Idle.ToString())
                        {
                            if (!string.IsNullOrEmpty(strSessionId) && strSessionId == sessionId.ToString())
                            {
                                _IsReportProgress = true;
                            }
                        }
                        else
                        {
                            _IsReportProgress = true;
                        }
                    }

                    if (_IsReportProgress)
                    {
                        // A reporting caller takes over the stored session id when it is empty or
                        // different, so later Idle-stage checks match this session.
                        if (string.IsNullOrEmpty(strSessionId) || strSessionId != sessionId.ToString())
                        {
                            UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(sessionId);
                        }
                    }

                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    LogUtil.Logger.Info("GetStatus IsReportProgress is " + _IsReportProgress + ", AddinLanguage is " + NlsResources.Instance.PluginLanguage);

                    // Wraps the callback that pushes intermediate status. A null callback leaves
                    // whatever delegate was stored before.
                    if (intermediateResponseFunction != null)
                    {
                        _systemupdatestatusdelegate = new systemUpdateStatusDelegate(intermediateResponseFunction);
                    }
                    else
                    {
                        LogUtil.Logger.Info("GetStatus intermediateResponseFunction is null!");
                    }

                    // Options are chosen here, before any waiting, so the schedule-status check
                    // reflects the status at entry rather than after the wait.
                    Action<Config.SystemUpdateOptions>[] options = ConfigGetStatusOptions(_IsReportProgress);

                    if (_IsReportProgress)
                    {
                        // With a reboot pending and nothing checking or installing, this returns a
                        // plain response without options. It does so without clearing the instance
                        // flag or cancelling keep-alive.
                        if (_isRebootNeeded && !IsCheckingOrInstalling)
                        {
                            return ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null, null);
                        }

                        // When another instance is running, the current status is pushed to
                        // refresh the UI. The loop then polls once a second until that instance
                        // ends, returning early if a reboot becomes pending with nothing active.
                        if (Get_IsInstancesRunning())
                        {
                            // send a status to refresh UI
                            SendSystemUpdateStatusResponse();

                            LogUtil.Logger.Info("GetStatus instances is running!");

                            while (Get_IsInstancesRunning())
                            {
                                if (_isRebootNeeded && !IsCheckingOrInstalling)
                                {
                                    return ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null, null);
                                }

                                await Task.Delay(1000);
                            }

                            LogUtil.Logger.Info("GetStatus get instances!");

                        }
                        else
                        {
                            // With no instance running, the host is kept alive while the task-list
                            // check runs, or while an already running check is awaited.
                            AddinEnvironment.RequestKeepAlive();
                            await CheckUpdateTaskListStatus();
                        }


                        // Both waiting paths clear the running flag and cancel keep-alive
                        // afterwards; the early reboot returns skip this.
                        Set_IsInstancesRunning(false);

                        CancelKeepAlive();
                    }

                    systemUpdateStatusResponse = ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null, options);
                }

            }
            catch (Exception ex2)
            {
                // Exceptions are only logged, so the caller receives whatever response had been
                // assigned, which is the default one if the failure came before the final build.
                LogUtil.Logger.Info(string.Format("Exception while handling GetStatus contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex2.ToString()));
            }
            finally
            {
                _callGetStatusCount--;
                if (_callGetStatusCount <= 0)
                {
                    _callGetStatusCount = 0;
                    _IsReportProgress = false;
                    _systemupdatestatusdelegate = null;
                }
            }

            return systemUpdateStatusResponse;
        }

        /// <summary>
        /// Does not start a second check while one is running; it polls once a second until the
        /// running check finishes. Otherwise it records the launch mode as user triggered for
        /// metrics and runs the check with no options.
        /// </summary>
        private async Task CheckUpdateTaskListStatus()
        {
            if (IsCheckUpdateTaskRunning)
            {
                LogUtil.Logger.Info("CheckUpdateTasklist is running!");

                while (IsCheckUpdateTaskRunning)
                {
                    await Task.Delay(1000);
                }

                LogUtil.Logger.Info("CheckUpdateTasklist finished!");
            }
            else
            {
                LogUtil.Logger.Info("Check UpdateTasklist");
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.UserTriggered.ToString();
                await CheckUpdateTasklist(null);
            }
        }

        /// <summary>
        /// Returns true at the first adapter that is up and is not loopback or tunnel. Its name and
        /// description must not contain "virtual" in any casing, and it must not be the named
        /// loopback adapter. It must also show nonzero IPv4 bytes sent or received. No match, or
        /// any exception, gives false.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && n.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                        && n.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                        && !n.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                    {
                        // filter so we see only Internet adapters
                        IPv4InterfaceStatistics stats = n.GetIPv4Statistics();
                        // then, we check if it has sent or received an amount of bytes
                        if ((stats.BytesReceived > 0) || (stats.BytesSent > 0))
                        {
                            LogUtil.Logger.Info("IsNetworkAvailable: " + n.Name + "-" + n.Description + " is connected");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception while IsNetworkAvailable. ErrMsg: " + e.Message);
            }
            return false;
        }

        #region SU_HEALTH_SEND_EXCEPTION_METRIC
        /// <summary>
        /// send metric ScheduledTask Didn't launch task UAP-26771
        /// </summary>
        public void SendMetricWhenScheduleTaskDidNotRun(string reason)
        {
            var eventData = new MetricEventFactory.ExceptionEventTaskParams
            {
                ExceptionInfo = reason,
                ExceptionType = "ScheduledTask"
            };
            NewMetricCollection.Exception(eventData, "");
        }

        /// <summary>
        /// "Enable": UAP-26783  "Pluck" UAP-26782
        /// </summary>
        public static void SendScheduleSubscriptionMetric(string reason)
        {
            // Reports the reason as an exception metric of type "ScheduleSubscription". The method
            // is static, so it can be called without an agent instance.
            var eventData = new MetricEventFactory.ExceptionEventTaskParams
            {
                ExceptionInfo = reason,
                ExceptionType = "ScheduleSubscription"
            };
            NewMetricCollection.Exception(eventData, "");
        }

        #endregion
        /// <summary>
        /// Reads a semicolon-separated list of package ids from a registry value; a missing or
        /// blank value ends the method. The value is deleted before the install starts, so a failed
        /// or interrupted run does not repeat it at the next check. The lock keeps two callers from
        /// both reading the value before it is removed.
        /// </summary>
        private void CheckAndRunSearchAndInstall_FromPluginMigration()
        {
            var regPath = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\PluginMigration";
            var regName = "SearchAndInstallOnce";

            // check and run whether the last time the installation was interrupted/AllNow command was not executed successfully
            lock (_runSearchAndInstallLock)
            {
                try
                {
                    var helpper = new RegistryHelper();
                    var value = helpper.QueryValue(regPath, regName, showException: false);
                    LogUtil.Logger.Info("RunSearchAndInstall_FromPluginMigration - value: " + value);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return;
                    }

                    // For example "A;B" gives ["A","B"], and "A;" gives ["A",""] because Split
                    // keeps the empty trailing entry.
                    var packageIds = value.Split(';');

                    // remove key right now
                    helpper.DeleteValue(regPath, regName, showException: false);

                    // run search and install (with interruption)
                    RunSearchAndInstall_PluginMigration(packageIds);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info("Error in CheckAndRunSearchAndInstall_FromPluginMigration: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns without running anything if an instance is already running. Otherwise it starts
        /// an install-only run for the given ids on a background task that is not awaited, so this
        /// method returns at once.
        /// </summary>
        private void RunSearchAndInstall_PluginMigration(IEnumerable<string> packageIds)
        {
            bool isInstanceRunning = Get_IsInstancesRunning();
            LogUtil.Logger.Info(
                $"RunSearchAndInstall_FromPluginMigration: {isInstanceRunning}");

            if (isInstanceRunning)
            {
                return;
            }

            _ = Task.Run(async () => await SearchAndDownloadInstallUpdates(ExecuteType.InstallOnlyEx, packageIds: packageIds));
        }

        #region preinstall
        /// <summary>
        /// Returns at once while the work runs on a background task. With an instance running,
        /// nothing starts and the status is TaskStatusError. At Idle stage, a pre-install run
        /// starts and the status is TaskStatusOk. At any other stage, the pending task list is
        /// resumed and the status is still TaskStatusError.
        /// </summary>
        public AutoUpdateResponse SystemUpdate_DoAutoUpdate(AutoUpdateRequest request, string clientId)
        {
            AutoUpdateResponse response = new AutoUpdateResponse();
            bool logEnabledByHelper = false;

            // HandleEnableLog returns true only when this request switched logging on from Off.
            // That flag later decides whether logs are copied or deleted.
            if (request.EnableLog)
            {
                logEnabledByHelper = HandleEnableLog();
            }

            try
            {
                if (Get_IsInstancesRunning())
                {
                    LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate instances is running!");
                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusError).ToString();
                }
                else if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.Idle.ToString())
                {
                    // Order inside the task: keep-alive, schedule-update start, defer and
                    // no-reboot setup, then the pre-install run. After the run comes log handling,
                    // schedule-update stop, clearing the instance flag and cancelling keep-alive.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate auto update start!");

                            AddinEnvironment.RequestKeepAlive();

                            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                            bool allow = false;
                            // Deferral is allowed only when the request asks for it and the defer
                            // agent reports it enabled; a null setting counts as false.
                            if (request?.AllowDefer ?? false)
                            {
                                allow = (_DeferUpdatesAgent.DeferUpdateEnabled ?? false);
                            }

                            // NoReboot is a shared field set for the length of this run; the
                            // finally block resets it even when the run throws.
                            if (request?.NoReboot ?? false)
                            {
                                NoReboot = true;
                            }
                            Action<Config.SystemUpdateOptions>[] options = GetScheduleUpdateOptions();

                            await SearchAndDownloadInstallUpdates(ExecuteType.PreInstall, null, allow,
                                                                  options, request: request, clientId: clientId, downloadOnlyNow: false, triggerType: TriggerType.SUHelper,
                                                                  ignoreDownloadBeforeConfirm: false,
                                                                  downloadBeforeConfirm: _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                        }
                        catch (Exception e)
                        {
                            LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate auto update exception : " + e.ToString());
                        }
                        finally
                        {
                            NoReboot = false;
                        }

                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate auto update end!");

                        // If logging was already on before the request, the latest log is copied
                        // to the helper folder before the schedule stop. If this request turned
                        // logging on, logging is switched off and the logs are deleted after the
                        // stop.
                        if (request.EnableLog && !logEnabledByHelper)
                        {
                            LogUtil.Logger.Info("-enableLog parameter detected.");
                            TryCopyAddinLogs();
                        }

                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();

                        if (request.EnableLog && logEnabledByHelper)
                        {
                            HandleDeleteLogAfterDone();
                        }

                        Set_IsInstancesRunning(false);

                        CancelKeepAlive();
                    });

                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusOk).ToString();
                }
                else
                {
                    // At a non-Idle stage, pending tasks are resumed with the schedule options.
                    // This path has no schedule start or stop and no log copy or delete.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate pending task start!");

                            AddinEnvironment.RequestKeepAlive();

                            Action<Config.SystemUpdateOptions>[] options = GetScheduleUpdateOptions();

                            await CheckUpdateTasklist(options);
                        }
                        catch (Exception e)
                        {
                            LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate pending task exception : " + e.ToString());
                        }

                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate pending task end!");

                        Set_IsInstancesRunning(false);

                        CancelKeepAlive();
                    });

                    // TaskStatusError is returned even though pending work was launched, which
                    // sets this path apart from a fresh run that reports TaskStatusOk.
                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusError).ToString();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("SystemUpdate_DoAutoUpdate exception : " + e.ToString());
            }

            return response;
        }

        /// <summary>
        /// Follows the same branches as the synchronous version but awaits the work inline, so the
        /// response arrives only after the run and its cleanup finish.
        /// </summary>
        public async Task<AutoUpdateResponse> SystemUpdate_DoAutoUpdateAsync(AutoUpdateRequest request, string clientId)
        {
            AutoUpdateResponse response = new AutoUpdateResponse();
            bool logEnabledByHelper = false;

            if (request.EnableLog)
            {
                logEnabledByHelper = HandleEnableLog();
            }

            try
            {
                if (Get_IsInstancesRunning())
                {
                    LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync instances is running!");
                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusError).ToString();
                }
                else if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.Idle.ToString())
                {
                    try
                    {
                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync auto update start!");

                        AddinEnvironment.RequestKeepAlive();

                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                        bool allow = false;
                        if (request?.AllowDefer ?? false)
                        {
                            allow = (_DeferUpdatesAgent.DeferUpdateEnabled ?? false);
                        }

                        if (request?.NoReboot ?? false)
                        {
                            NoReboot = true;
                        }
                        Action<Config.SystemUpdateOptions>[] options = GetScheduleUpdateOptions();

                        await SearchAndDownloadInstallUpdates(ExecuteType.PreInstall, null, allow,
                                                              options, request: request, clientId: clientId, downloadOnlyNow: false, triggerType: TriggerType.SUHelper,
                                                              ignoreDownloadBeforeConfirm: false,
                                                              downloadBeforeConfirm: _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync auto update exception : " + e.ToString());
                    }
                    finally
                    {
                        NoReboot = false;
                    }

                    LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync auto update end!");

                    if (request.EnableLog && !logEnabledByHelper)
                    {
                        LogUtil.Logger.Info("-enableLog parameter detected.");
                        TryCopyAddinLogs();
                    }

                    ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();

                    if (request.EnableLog && logEnabledByHelper)
                    {
                        HandleDeleteLogAfterDone();
                    }

                    Set_IsInstancesRunning(false);

                    CancelKeepAlive();

                    // TaskStatusOk is set only after the run, log handling, schedule stop and
                    // keep-alive cancel have all completed.
                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusOk).ToString();
                }
                else
                {
                    try
                    {
                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync pending task start!");

                        AddinEnvironment.RequestKeepAlive();

                        Action<Config.SystemUpdateOptions>[] options = GetScheduleUpdateOptions();

                        await CheckUpdateTasklist(options);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync pending task exception : " + e.ToString());
                    }

                    LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync pending task end!");

                    Set_IsInstancesRunning(false);

                    CancelKeepAlive();

                    // As in the synchronous version, resuming pending tasks reports
                    // TaskStatusError.
                    response.Status = Convert.ToUInt32(ResultStatus.TaskStatusError).ToString();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("SystemUpdate_DoAutoUpdateAsync exception : " + e.ToString());
            }

            return response;
        }
        #endregion

        #region Helper methods for open debug mode

        /// <summary>
        /// Sets up debug-level file logging under the given name only when logging is currently
        /// Off, and then returns true. If logging was already on, or setup throws, it returns
        /// false.
        /// </summary>
        private static bool HandleEnableLog()
        {
            try
            {
                if (Logger.CurrentLevel == Logger.Level.Off)
                {
                    Logger.Setup(new FileWriter("ZenviDex"), Logger.Level.Debug);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error initalizing the log registry: " + e.Message);
            }

            return false;
        }

        private static void HandleDeleteLogAfterDone()
        {
            try
            {
				// Logging is switched off before the add-in log folder is deleted.
				Logger.SetLevel(Logger.Level.Off);

                string addinLogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\Vantage\\Logs\\ZenviDex");
                if (Directory.Exists(addinLogFolder))
                {
                    Directory.Delete(addinLogFolder, true);
                }

                string logRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\Vantage\\Logs");
                // The log root is removed only when no subfolders remain; loose files in it do not
                // prevent the recursive delete. If the root is missing, GetDirectories throws and
                // the failure is logged as a warning.
                if (!Directory.GetDirectories(logRootFolder).Any())
                {
                    Directory.Delete(logRootFolder, true);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Delete add-in log failed: " + e.Message);
            }
        }

        /// <summary>
        /// Copies only the most recently written file, searched through all subfolders, into the
        /// helper's Logs folder and overwrites any file with the same name. A file from a subfolder
        /// lands directly in that folder under its bare name.
        /// </summary>
        private static void TryCopyAddinLogs()
        {
            try
            {
                var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\Vantage\Logs\ZenviDex");
                if (!Directory.Exists(logFolder))
                {
                    Logger.Warn("Add-in log folder not found: " + logFolder);
                    return;
                }

                var latestFile =
                    new DirectoryInfo(logFolder)
                        .EnumerateFiles("*", SearchOption.AllDirectories)
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .FirstOrDefault();

                if (latestFile == null)
                {
                    Logger.Warn("No log files found under: " + logFolder);
                    return;
                }

                // Removing " (x86)" turns a 32-bit process's path, such as "C:\Program Files
                // (x86)", into "C:\Program Files".
                string helperLogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""), @"Evritra\SUHelper\Logs");
                Directory.CreateDirectory(helperLogFolder);

                var destination = Path.Combine(helperLogFolder, latestFile.Name);
                File.Copy(latestFile.FullName, destination, true);

                Logger.Info("Add-in logs have been copied to " + helperLogFolder);
            }
            catch (Exception e)
            {
                Logger.Warn("Copy latest add-in log failed: " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Sends a device-filter calc request over RPC. The returned value is true only when the
        /// service answers with error code 0 and SupportSystemUpdate equals "false" in any casing,
        /// meaning system update is reported unsupported. A nonzero error code, a missing field or
        /// an exception gives false.
        /// </summary>
        public bool IsUnSupportSystemUpdteByHypothesis()
        {
            bool isSupportMu = false;
            try
            {
                string calcRequest = ComposeCalcRequest();
                Response responseUDM = JsonConvert.DeserializeObject<Response>(_suRpcClient.MakeRequest(calcRequest));

                if (responseUDM.ErrorCode == 0)
                {
                    CalcResponse calcResponse = JsonConvert.DeserializeObject<CalcResponse>(responseUDM.Payload);

                    if (calcResponse != null
                        && calcResponse.Result != null
                        && calcResponse.Result.SupportSystemUpdate != null)
                    {
                        isSupportMu = calcResponse.Result.SupportSystemUpdate.ToLower().Equals(bool.FalseString.ToLower()) ? true : false;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("IsUnSupportSystemUpdteByHypothesis exception : " + e.ToString());
            }

            return isSupportMu;
        }

        /// <summary>
        /// Produces nested JSON: the calc options are serialized to a string first, and that string
        /// becomes the Payload of the outer request with contract "Utilities.DeviceFilter" and
        /// command "calc".
        /// </summary>
        public string ComposeCalcRequest()
        {
            CalcOptions calcOptions = new CalcOptions("HypothesisGroups");
            CalcRequest calcRequest = new CalcRequest() { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = JsonConvert.SerializeObject(calcOptions) };
            return JsonConvert.SerializeObject(calcRequest);
        }

        /// <summary>
        /// Status starts as Failure. It becomes Success, with the flag set to "true", only when the
        /// info type matches IsAutoUpdateControlByGP in any casing and a freshly built policy
        /// wrapper reports group-policy control. When the policy does not control auto-update, the
        /// response stays Failure with the flag unset.
        /// </summary>
        public GroupPolicyInfoResponse SystemUpdate_GetGroupPolicyInfo(GroupPolicyInfoRequest request)
        {
            GroupPolicyInfoResponse gpResponse = new GroupPolicyInfoResponse();
            gpResponse.Status = Result.Failure.ToString();
            try
            {
                if (request.InfoType
                    .ToLower()
                    .Equals(InfoType.IsAutoUpdateControlByGP.ToString().ToLower()))
                {
                    if (new ADPolicyAgentWrapper(new RegistryHelper()).IsAutoUpdateControlByGP)
                    {
                        gpResponse.IsAutoUpdateControlByGP = bool.TrueString.ToLower();
                        gpResponse.Status = Result.Success.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("SystemUpdate_GetGroupPolicyInfo exception : " + e.ToString());
            }

            return gpResponse;
        }
    }
}
