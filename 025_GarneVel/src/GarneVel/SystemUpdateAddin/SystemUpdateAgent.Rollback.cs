/*
 * Holds the agent's shared static state (session file paths under the app data folder, locks,
 * status flags and cached responses) plus two JSON shapes for problematic-package records, and
 * implements two operations. The rollback operation looks up a package in update history, runs a
 * bundled, signature-checked rollback executable once per recorded hardware id, and reports
 * Success only when every id rolls back; it then clears the stored hardware ids and records the
 * rollback in history. The migration operation takes a package id list, finds which of those ids
 * are among the currently available updates, and hands them to DownloadAndInstallAction as a
 * pending task. It resets the running flag through Set_IsInstancesRunning at the end.
 */
using ConfigScheduledTask;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Schedule;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Utilities;
using GarneVel.SystemUpdateAddin.Utilities.RpcClients;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.Response;
using Evritra.VantageService.Utilities.Settings;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Timers;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceProcess;
using Tvsu.Beans;
using Tvsu.Beans.ADPolicy;
using Tvsu.Engine;
using Tvsu.Environment;
using static Tvsu.Logic.ProgressThread;
using Tvsu.UpdateHistory.Telemetry;
using Tvsu.Util;
using Tvt.UpdateReliabilityMetrics.Utilities;
using Tvt.Util.Enum;
using Tvt.Util.UpdateSessionController;
using Tvt.XmlPackageProcessor;
using Tvt.XmlPackageProcessor.IgnoredDriver;
using Evritra.Modern.SystemOptimization.Telemetry.Contracts;
using DriverSync;
using UpdateStatus = Tvsu.Beans.UpdateStatus;
using System.Xml.XPath;
using DriverSync.Commands;
using Evritra.VantageService.Utilities.BugCatcher;
using Evritra.VantageService.Rpc.Contract.SensorPackageHandler;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {

        #region FIELD

        private static MessagePumpManager messagePumpManager = MessagePumpManager.Instance;
        private static IRpcClient _suRpcClient = new SURpcClient();
        private static systemUpdateStatusDelegate _systemupdatestatusdelegate = null;
        /// <summary>
        /// Built by plain string concatenation, so the path is only well formed if GetAppDataFolder
        /// returns a folder ending in a path separator; the same holds for the other session paths
        /// below.
        /// </summary>
        public static string _UpdateScheduleXmlPath = EnvironmentManager.GetAppDataFolder() + @"session\UpdateSchedule.xml";
        private static bool IsCancelingWhenChecking { get; set; } = false;
        public static bool IsCheckingOrInstalling = false;
        private static string _IgnoredUpdatesXmlPath = EnvironmentManager.GetAppDataFolder() + @"session\IgnoredUpdates.xml";
        private static string _IgnoredDriversJsonPath = EnvironmentManager.GetAppDataFolder() + @"session\IgnoredDrivers.json";
        private static string _SentMetricOfPackage = EnvironmentManager.GetAppDataFolder() + @"session\ProblematicUpdates.xml";
        private static string _ScheduleTaskPath = @"\Evritra\Vantage\Schedule";
        private static string _ScheduleTaskName = "EvritraSystemUpdateAddin_TVSUUpdateTask";
        private static string _ScheduleWeeklyTaskName = "EvritraSystemUpdateAddin_WeeklyTask";
        private static bool _isInstanceRunning = false;
        private static object thisLock = new object();
        private static bool _IsReportProgress = false;
        private static object _runSearchAndInstallLock = new object();

        // TVSU will call report progress api frequently until download and installation completed, 
        // but vantage UI is not expecting so frequent notification. Vantage UI  will not use results notify form TVSU,
        // but will launch separate call to get status.
        // However there are cases that result notify from TVSU may not have correct download and installation completed notification,
        // so vantage needs to periodicly call get status to check it.
        // Call Get Status while reports progress api be called 5 times to avoid too many call.
        // Vantage UI will ignore the first four results if they are not all completed .
        private static int _callGetStatusCount = 0;
        /// <summary>
        /// Volatile so that writes from one thread are seen by others without a lock; being
        /// volatile does not make read-then-write sequences on these flags atomic.
        /// </summary>
        private static volatile bool _isDelayedRestartRunning = false;
        private static volatile bool _isRebootNeeded = false;
        private static object _currentStatusResponseLock = new object();
        private static readonly object _updateScheduleXmlLock = new object();

        private static string _FolderOnlyHaveInPreloadOS = @"C:\swwork";
        private static Response _currentStatusResponse = null;

        #endregion FIELD

        #region JSON

        public class ProblematicPackage
        {
            public string PackageID { get; set; }
            public bool IsMetricSent { get; set; }
            /// <summary>
            /// DateTime.ToString() with no format uses the current culture, so the stored text
            /// differs between machines with different regional settings.
            /// </summary>
            public string Date { get; set; } = DateTime.UtcNow.ToString();
            public string Issue { get; set; }
        }

        public class ProblematicPackages
        {
            /// <summary>
            /// Starts as an empty list, so a newly constructed instance can be appended to without
            /// a null check.
            /// </summary>
            public List<ProblematicPackage> ProblematicPackagesHistory { get; set; } = new List<ProblematicPackage>();
        }

        #endregion JSON

        #region Function

        /// <summary>
        /// Reports Success only when the number of successful exit codes equals the number of
        /// entries in the hardware id list. Blank entries count toward that total but can never
        /// succeed. For example, "A,,B" splits into three entries with at most two successes, so
        /// the result stays Failure.
        /// </summary>
        public RollbackUpdateResponse SystemUpdate_DoRollbackUpdate(RollbackUpdateRequest request)
        {
            var result = new RollbackUpdateResponse();
            // Failure is the default, so every early return and every caught exception reports
            // Failure unless the success branch below overrides it.
            result.Status = Result.Failure.ToString();
            try
            {
                LogUtil.Logger.Warn("SystemUpdate_DoRollbackUpdate start to rollback update: " + request?.PackageId);
                // The null-conditional operator lets a null request reach this check instead of
                // throwing.
                if (string.IsNullOrEmpty(request?.PackageId))
                {
                    result.ErrorInfo = "Cannot rollback update due to null packageId.";
                    LogUtil.Logger.Info(result.ErrorInfo);
                    return result;
                }

                var history = Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.SelectById(request.PackageId);
                if (history == null)
                {
                    result.ErrorInfo = "Cannot find the update in history, packageId: " + request.PackageId;
                    LogUtil.Logger.Info(result.ErrorInfo);
                    return result;
                }

                if (string.IsNullOrEmpty(history.HardwareId))
                {
                    result.ErrorInfo = "Cannot rollback update due to empty HardwareId, packageId: " + request.PackageId;
                    LogUtil.Logger.Info(result.ErrorInfo);
                    return result;
                }
                // If the location is null, Path.GetDirectoryName returns null and Path.Combine
                // throws ArgumentNullException, which the outer catch turns into a Failure with
                // that message.
                var workingFolder = Assembly.GetAssembly(GetType())?.Location;
                var programPath = Path.Combine(Path.GetDirectoryName(workingFolder), @"resources\DiRollbackDriver64\DiRollbackDriver64.exe");
                if (!File.Exists(programPath))
                {
                    result.ErrorInfo = "Cannot find the rollback program - " + programPath;
                    LogUtil.Logger.Info(result.ErrorInfo);
                    return result;
                }
                // The executable's signature is checked before anything is launched; a failed
                // check returns Failure without running it.
                bool validationResult = ValidateEvritraSignature(programPath);
                if (!validationResult)
                {
                    result.ErrorInfo = "Failed to validate the certificate rollback program.";
                    LogUtil.Logger.Warn(result.ErrorInfo);
                    return result;
                }
                // The launcher is disposed only after every hardware id has been processed or an
                // early return leaves the block.
                using (var processLauncher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    // e.g., SWID://Evritra.ImController.13.1.12.14;InstanceId://595623931;GUID://DCB50870-0C82-4F00-B4E8-9D2019A350B8
                    var hardwareIdList = history.HardwareId.TrimEnd(',').Split(',');
                    int count = 0;
                    int success = 0;
                    foreach (var hardwareId in hardwareIdList)
                    {
                        count++;
                        if (string.IsNullOrEmpty(hardwareId.Trim()))
                        {
                            LogUtil.Logger.Info("Cannot rollback update due to empty HardwareId in the list.");
                            continue;
                        }
                        var process = processLauncher.LaunchUserProcess(programPath, hardwareId);
                        // need to call this line of code to get process.ExitCode
                        // check issue: https://stackoverflow.com/questions/16052482/process-exit-event-is-not-firing/16052570
                        var handle = process.Handle;

                        // Waits without a timeout, so hardware ids are rolled back one at a time
                        // and a hung child blocks this call indefinitely.
                        process.WaitForExit();
                        var exitCode = process.ExitCode;
                        // Process return code:
                        //   0: Command successfully completed. A driver package was rolled back.
                        //   1: A command line error occurred because the parameter is incorrect.
                        //   2: The value specified for the /hw parameter does not match any device on the system.
                        //   3: No backup driver is set for the device.
                        //   4: The caller doesn't have Administrator privileges.By default, Windows requires that the caller have Administrator privileges to the roll back a driver package.
                        //   5: The calling application is a 32 - bit application that is attempting to execute in a 64-bit environment, which isn't allowed.
                        switch (exitCode)
                        {
                            case 0:
                                LogUtil.Logger.Info(string.Format("{0} / {1}) HardwareId - {2} - is rolled back successfully.", count, hardwareIdList.Length, hardwareId));
                                success++;
                                continue;
                            case 1:
                                result.ErrorInfo += string.Format("({0} / {1}) HardwareId - {2} - The parameter is incorrect. ", count, hardwareIdList.Length, hardwareId);
                                continue;
                            case 2:
                                result.ErrorInfo += string.Format("({0} / {1}) HardwareId - {2} - The value specified for HardwareId does not match any device on the system. ", count, hardwareIdList.Length, hardwareId);
                                continue;
                            case 3:
                                result.ErrorInfo += string.Format("({0} / {1}) HardwareId - {2} - No backup driver is set for the device. ", count, hardwareIdList.Length, hardwareId);
                                continue;
                            case 4:
                                result.ErrorInfo = $"The caller does not have Administrator privileges. By default, Windows requires that the caller have Administrator privileges to roll back a driver package.";
                                return result;
                            case 5:
                                result.ErrorInfo = $"The calling application is a 32-bit application that is attempting to execute in a 64-bit environment, which is not allowed.";
                                return result;
                        }
                        // Return code not in [0, 5], sample: System.Win32Exception (0x80004005): A privilege required by the operation being attempted is missing from a user.
                        var exceptionMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        result.ErrorInfo += string.Format("({0} / {1}) HardwareId - {2} - Exit code: {3}, error code: {4}, error message: {5}. ", count, hardwareIdList.Length, hardwareId, exitCode, Marshal.GetLastWin32Error(), exceptionMessage);
                    }

                    // Comparing against the full list length means all non-empty ids must exit
                    // with 0 and the list must contain no blank entries.
                    if (success == hardwareIdList.Length)
                    {
                        result.Status = Result.Success.ToString();

                        /*
                         * Rollback update is completed if the process does not end with an exception 
                         * and DiRollbackDriver64.exe returns 0.
                         * It means the HardwareIds were rolled back to original driver. 
                         * Hence, we do not need to keep the HardwareIds in VantageService.
                         * */
                        var updateDict = new Dictionary<string, Tvsu.Beans.Update>();
                        var pluginMap = new Dictionary<Tvsu.Beans.Update, String>();
                        // Both dictionaries are filled by reference. The update is then looked up
                        // by the history record's Id.
                        PluginDataBase.Instance.GetPluginDataBase(ref updateDict, ref pluginMap);
                        var isHistoryUpdateIdExistInUpdateDictionary = updateDict.ContainsKey(history.Id);
                        if (isHistoryUpdateIdExistInUpdateDictionary)
                        {
                            try
                            {
                                var update = DataBase.Instance.GetUpdate(updateDict[history.Id]);
                                // The cleared hardware id is persisted before the history entries
                                // are written, so a failure while recording history still leaves
                                // the ids cleared.
                                update.HardwareId = string.Empty;
                                DataBase.Instance.ChangeHardwareId(update, false);
                                LogUtil.Logger.Info("HardwareId(s) - " + history.HardwareId + " - are cleared from DB.");
                                Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, UpdateStatus.RollbackSuccess);
                                var updateHistoryManager = new Tvsu.UpdateHistory.UpdateHistoryManager();
                                updateHistoryManager.SaveUpdateHistory(update, "InstallSuccess", "");
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Logger.Error($"Cannot find update {history.Id} in database and clear HardwareId(s) {history.HardwareId}. message={ex.Message}");
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Info($"Cannot find update {history.Id} and clear HardwareId(s) {history.HardwareId}.");
                        }
                    }
                    // Runs whatever the status, giving the success count against the list length,
                    // e.g. "(2 / 3)" with Failure.
                    LogUtil.Logger.Info($"Rolled back ({success} / {hardwareIdList.Length}) HardwareId(s). Result: {result.Status}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("SystemUpdate_DoRollbackUpdate exception: " + e.ToString());
                result.ErrorInfo = e.Message;
            }
            finally
            {
                // Logs the final error text once more, including for early returns that already
                // logged the same message.
                if (!string.IsNullOrEmpty(result.ErrorInfo))
                {
                    LogUtil.Logger.Info(result.ErrorInfo);
                }
            }
            return result;
        }
        private static bool IsCheckUpdateTaskRunning = false;

        private async Task RunSearchAndInstall_PluginMigrationAsync()
        {
            // The id list is built on the calling thread before the work moves to the thread pool.
            var packageIds = Addin_GeneratePackageIdList();

            await Task.Run(async () =>
            {
                try
                {
                    // A null or empty id list skips the search and install, but the running flag
                    // below is still reset.
                    if (packageIds != null && packageIds.Count() > 0)
                    {
                        // The available-updates query runs inside the background task and is
                        // awaited before filtering.
                        var response = await SystemUpdate_GetAvailableUpdates(new UpdateInformationRequest(), null, ExecuteType.Default, true, true);

                        // Keeps only available updates whose id is in the list, in the order the
                        // updates were returned. For example, a list {A, B} with available {B, C}
                        // yields [B]. If the response or its UpdateInfo is null, the result is
                        // null.
                        var packageIdToExecute = response?.UpdateInfo?.Select(updateInfo => updateInfo.PackageID).Where(packageId => packageIds.Contains(packageId)).ToArray();

                        // Installs rather than only downloading, and tags the run as a pending
                        // task without forcing it.
                        await DownloadAndInstallAction(packageIdToExecute, false, downloadOnly: false, updatelist: null, triggerType: TriggerType.PendingTask, force: false, downloadBeforeConfirm: _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged, so the stack trace of the failure is not
                    // recorded.
                    LogUtil.Logger.Warn($"Error in RunSearchAndInstall_PluginMigration: {e.Message}");
                }
                // Placed after the try/catch, so the running flag is cleared whether the install
                // succeeded, threw, or was skipped.
                Set_IsInstancesRunning(false);
            }).ConfigureAwait(false);
        }

        #endregion Function
    }
}
