/*
 * Runs one search, filter and download/install cycle for system updates, shaped by the execute
 * type: notify caller, scheduler or command line. SearchAndDownloadInstallUpdates first records an
 * update task for the run, then fetches the available updates and filters them. For non-command
 * runs it removes packages found in update history; for command runs it applies the request's
 * include/exclude settings. It may stop after the search, and otherwise passes the response to
 * DownloadAndInstallByParam. StartDownLoadAndInstall narrows an update list by reboot type and AC
 * adapter, then calls PluginController with or without a confirmation callback. The shared
 * _triggerType field holds the trigger only while a search runs.
 */
using Evritra.Modern.Contracts.Actions.System;
using Evritra.Modern.Contracts.System;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.Logging;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Messages;
using Evritra.VantageService.Utilities.Messages.Abstractions;
using Evritra.VantageService.Utilities.Monotor;
using Evritra.VantageService.Utilities.System;
using Evritra.VantageService.Utilities.Web;
using GarneVel.SystemUpdateAddin.Cmd;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.LDM;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.Test;
using GarneVel.SystemUpdateAddin.Test.Local.Test;
using GarneVel.SystemUpdateAddin.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.My.Resources;
using Tvsu.Sdk;
using Tvsu.UI;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvt.Util;
using Tvt.Util.Enum;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using ScheduleUpdateXML = GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using static Tvsu.Logic.ProgressThread;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        public async Task SearchAndDownloadInstallUpdates(TriggerType triggerType, ExecuteType executeType, string clientId = null, AutoUpdateRequest autoUpdateRequest = null, 
            string DockId = "", bool supportDefer = false, Action<SystemUpdateOptions>[] systemUpdateOptions = null, bool supportLater = false, bool autoClose = false, bool downloadBeforeConfirm = false)
        {
            // Set before the try so the trigger is visible for the whole run; the finally block
            // resets it to Unknown on every exit path, including the early returns below.
            _triggerType = triggerType;
            try
            {
                // The keep-alive request is made before any of the slow search or install steps
                // start.
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.RequestKeepAlive();

                // Set ExecuteType
                EnvironmentUtilities.ExecuteType = executeType;

                LogUtil.Logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates start!");
                // scanonly starts true, and only the Cmd branch can clear it. It is passed to
                // SystemUpdate_GetAvailableUpdates, and later it decides whether request filtering
                // runs and which list a scan-only result reports.
                bool scanonly = true;
                // Record current update task
                if(executeType == ExecuteType.NotifyCaller)
                {
                    // For a dock-triggered run the task list is created before anything is
                    // searched.
                    UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDockUpdate();
                }
                else if (executeType == ExecuteType.Scheduler)
                {
                    // These defaults go to the SDK by ref, so the SDK call can replace them; the
                    // SDK call also fills packageCategoriesToInclude.
                    SchedulePackageType schedulePackageType = SchedulePackageType.All;
                    string packageType = schedulePackageType.ToString();
                    ScheduleUpdateXML.RecommendedSwitch recommendedSwitch = ScheduleUpdateXML.RecommendedSwitch.Off;
                    string recommendedValue = recommendedSwitch.ToString();
                    Dictionary<string, PackageTypeSwitch> packageCategoriesToInclude = new Dictionary<string, PackageTypeSwitch>();

                    // If the SDK reports that no scheduled run is needed, the task stage is reset
                    // to None and the method returns. The finally block still runs, but the
                    // closing "end" log line is skipped.
                    if (!SuSdk.Instance.IsNeedSchedulerAndGetSchedulerInfo(ref packageType, ref recommendedValue, packageCategoriesToInclude, EnvironmentManager.IsFirstTimeScheduler))
                    {
                        UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                        return;
                    }
                    // The first-time flag is read when the task list is created and cleared right
                    // after, so later scheduler runs are not treated as the first.
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeSchedulerSearch(EnvironmentManager.IsFirstTimeScheduler);
                    EnvironmentManager.IsFirstTimeScheduler = false;
                }
                else if (executeType == ExecuteType.Cmd)
                {
                    string appName = GetAppNameFromClientId(clientId);
                    // The task is recorded under the app name resolved from the client ID, which
                    // may be null.
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeCmdAutoUpdate(appName);
                    var request = autoUpdateRequest;
                    // Any non-empty Include, Exclude, RebootType or PackageType array turns on
                    // filtering. The null-conditional operators make a missing request or missing
                    // arrays count as empty; for example, Include = ["x"] sets scanonly to false.
                    if (request?.Include?.Length > 0 || request?.Exclude?.Length > 0 || request?.RebootType?.Length > 0 || request?.PackageType?.Length > 0)
                        scanonly = false;
                }

                LogUtil.Logger.Info("start to get available updates");
                //Execute S040 interface about get available updates
                UpdateInformationRequest requestXml = new UpdateInformationRequest();
                // The current user's language is sent with the request.
                requestXml.Language = GetCurrentUserLanguage();
                // HERE WE KNOW IF WE ARE SCANONLY OR NOT, AND CAN SKIP STATUS SCANNING
                UpdateInformationResponse responseXml = await SystemUpdate_GetAvailableUpdates(requestXml, mydelegate, executeType, scanonly, true, autoUpdateRequest);

                // Only non-command runs drop packages that history shows as installed last time;
                // command runs are filtered by the request instead.
                if(executeType != ExecuteType.Cmd)
                {
                    //remove installed update package from responseXml.UpdateInfo list.
                    Dictionary<string, DetailedUpdateHistory> historyMap = UpdateHistoryRecorder.Instance.GetUpdateHistoryMap();
                    // With no history map, the response is left unchanged.
                    if (historyMap != null)
                    {
                        RemoveInstalledLastTimePackage(responseXml, historyMap);
                    }
                }
                else
                {
                    // This list stays empty when scanonly is true, because the filtering block
                    // below is then skipped.
                    List<UpdateInformation> filteredUpdateList = new List<UpdateInformation>();
                    if (!scanonly)
                    {
                        LogUtil.Logger.Info("SU Helper filtering is specified.");
                        UpdateHistoryManager uhManager = new UpdateHistoryManager();
                        Dictionary<string, Update> sytemScanAvailableList = new Dictionary<string, Update>();
                        Dictionary<Update, string> systemScanAvailableListResult = new Dictionary<Update, string>();
                        // The plugin database fills both dictionaries by ref; the first maps a
                        // package ID to the Update that the history records are written for.
                        PluginDataBase.Instance.GetPluginDataBase(ref sytemScanAvailableList, ref systemScanAvailableListResult);
                        if (responseXml.UpdateInfo != null)
                        {
                            foreach (var checkUpdateInfo in responseXml.UpdateInfo)
                            {
                                // Each package is handled in its own try, so a failing lookup or
                                // history write only logs an error and the loop continues with the
                                // next package.
                                try
                                {
                                    Update updateInfo = DataBase.Instance.GetUpdate(sytemScanAvailableList[checkUpdateInfo.PackageID]);
                                    // Packages the request does not ask for are recorded in
                                    // history as NotApplicable and are left out of the filtered
                                    // list.
                                    if (!checkUpdateInfo.IsRequestedPackage(autoUpdateRequest))
                                    {
                                        if (!sytemScanAvailableList.ContainsKey(checkUpdateInfo.PackageID))
                                        {
                                            LogUtil.Logger.Error("PackageID " + checkUpdateInfo.PackageID + " not found in AvailableupdateList and cannot be written to WMI.");
                                            continue;
                                        }
                                        uhManager.SaveUpdateHistory(updateInfo, "NotApplicable", "");
                                        continue;
                                    }
                                    // Requested packages are kept, then recorded as Applicable if
                                    // the plugin list has their ID.
                                    filteredUpdateList.Add(checkUpdateInfo);
                                    if (!sytemScanAvailableList.ContainsKey(checkUpdateInfo.PackageID))
                                    {
                                        LogUtil.Logger.Error("PackageID " + checkUpdateInfo.PackageID + " not found in AvailableupdateList and cannot be written to WMI.");
                                        continue;
                                    }
                                    uhManager.SaveUpdateHistory(updateInfo, "Applicable", "");
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.Logger.Error("exception when trying to get update. message=" + ex.Message);
                                }
                            }
                            // Logs how many packages the filter kept, for example "3 / 10 packages
                            // remain after filtering."
                            LogUtil.Logger.Info($"{filteredUpdateList.Count} / {responseXml.UpdateInfo.Length} packages remain after filtering.");
                        }
                    }

                    // The request's ScanOnly flag ends the run after the search; a null request
                    // counts as false.
                    if (autoUpdateRequest?.ScanOnly ?? false)
                    {
                        LogUtil.Logger.Info("-scanonly parameter detected.");
                        CheckForUpdatesResult availableUpdateResultinfo = new CheckForUpdatesResult();
                        availableUpdateResultinfo.Status = responseXml.Status;
                        // Without filter fields the full response is reported, with a null list
                        // becoming an empty array; with filter fields the filtered list is
                        // reported.
                        if (scanonly == true)
                        {
                            availableUpdateResultinfo.UpdateInfo = (responseXml.UpdateInfo == null) ? new UpdateInformation[] { } : responseXml.UpdateInfo.ToArray();
                        }
                        else
                        {
                            availableUpdateResultinfo.UpdateInfo = filteredUpdateList.ToArray();
                        }
                        // The result is stored, the stage is reset and a None progress status is
                        // sent before returning, so callers see the run finish without
                        // downloading.
                        UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(availableUpdateResultinfo);
                        UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                        SendSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null);
                        LogUtil.Logger.Info("Stopped execution after search phase because of -scanonly parameter.");
                        return;
                    }
                }

                // If there are no applicable updates, display the search result with "result.status=2".
                if (responseXml.UpdateInfo == null || responseXml.UpdateInfo.Length == 0) 
                {
                    // Only a Successful status is changed; a failed search keeps its status even
                    // when the list is empty.
                    if (responseXml.Status == Convert.ToUInt32(ResultStatus.Successful).ToString())
                    {
                        // Change result.status 0 -> 2.
                        responseXml.Status = Convert.ToUInt32(ResultStatus.SuccessfulNotNeed).ToString();
                    }
                }

                if(executeType == ExecuteType.NotifyCaller)
                {
                    // For dock runs the search result is also handled against the given dock ID.
                    HandleDockWMI(responseXml, DockId);
                }

                // All download, confirmation and install behaviour from here on is decided by the
                // caller's flags.
                await DownloadAndInstallByParam(executeType, supportDefer, responseXml, systemUpdateOptions, autoUpdateRequest, supportLater, autoClose, downloadBeforeConfirm);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers never see a failure; the closing
                // log line is still written.
                LogUtil.Logger.Info($"SearchAndDownloadInstallUpdates exception: {ex.ToString()}");
            }
            finally
            {
                _triggerType = TriggerType.Unknown;
            }

            LogUtil.Logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates end!");
        }

        /// <summary>
        /// Start to DownLoad&Install
        /// </summary>
        /// <param name="DownloadAndInstallList"></param>
        /// <param name="DownloadOnlyList"></param>
        /// <param name="confirmOptions"></param>
        /// <returns>list = downloaded update packages, threadstatus = download status, bool = dock updates present.</returns>
        private async Task<Tuple<Update[], ThreadStatus, bool>> StartDownLoadAndInstall(Update[] DownloadAndInstallList, Update[] DownloadOnlyList, Config.ConfirmOptions confirmOptions)
        {
            // These defaults are what the method returns if nothing is downloaded or an exception
            // occurs: a null list, idle status and hasDock true.
            Update[] DownLoadAndInstallUpdateList = null;
            ThreadStatus downloadStatus = ThreadStatus.idle;
            bool hasDock = true;
            try
            {
                // && binds tighter than ||, so the work runs when either list has at least one
                // entry.
                if (DownloadAndInstallList != null && DownloadAndInstallList.Length > 0 || DownloadOnlyList != null && DownloadOnlyList.Length > 0)
                {
                    // function to clean scheduled reboot update packages if no charger is attached
                    {
                        var updateIdArray = DownloadAndInstallList.Select(u => u.Package.Id).ToArray();
                        string[] normalupdatelist = new string[] { };
                        bool criticaldetected = false;
                        bool recommendeddetected = false;
                        bool optionaldetected = false;
                        // Fills normalupdatelist and the detection flags by ref and returns the
                        // available list that is later given to the confirmation options.
                        var availableList = SeparateListByRebootType(updateIdArray, ref normalupdatelist, ref criticaldetected, ref recommendeddetected, ref optionaldetected);
                        // Every ID not in the normal list is treated as a forced update and goes
                        // through the AC adapter filter next.
                        string[] forceUpdateList = updateIdArray.Where(updateId => !normalupdatelist.Contains(updateId)).ToArray();
                        forceUpdateList = FilterRebootDelayedPackageIfNoACadapter(forceUpdateList, availableList);
                        // Keeps only packages still in either list. For example, with IDs A, B and
                        // C, a normal list of A, and the filter dropping C, the forced list is B
                        // and the result is A and B.
                        DownloadAndInstallList = DownloadAndInstallList.Where(u => forceUpdateList.Contains(u.Package.Id) || normalupdatelist.Contains(u.Package.Id)).ToArray();
                        if (DownloadAndInstallList.Count() > 0)
                            if (confirmOptions != null) confirmOptions.AvailableUpdateList = availableList;
                    }

                    if (DownloadAndInstallList.Count() > 0)
                    {
                        // If confirmOptions was passed in, handle confirmation
                        if (confirmOptions != null)
                        {
                            // The confirmation path returns both the download status and whether
                            // dock updates are present.
                            var result = await PluginController.Instance.DownloadAndInstallUpdatesWithConfirmation(DownloadAndInstallList, DownloadOnlyList,
                                            SystemUpdate_DownloaderAndInstallCallBack, GetConfirmCallback(confirmOptions));

                            downloadStatus = result.Item1;
                            hasDock = result.Item2;
                            // The update details are read from the controller after the await
                            // completes.
                            DownLoadAndInstallUpdateList = PluginController.Instance.UpdateDetails();
                        }
                        else
                        {
                            // Without confirmation options, hasDock keeps its default of true.
                            downloadStatus = await PluginController.Instance.DownLoadAndInstallUpdates(DownloadAndInstallList, DownloadOnlyList, SystemUpdate_DownloaderAndInstallCallBack);
                            DownLoadAndInstallUpdateList = PluginController.Instance.UpdateDetails();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the values assigned so far are returned, without rethrowing.
                LogUtil.Logger.Info("Exception: StartDownLoadAndInstall " + ex.Message);
            }

            // Item1 is the controller's update details, Item2 the download status and Item3 the
            // dock flag.
            return Tuple.Create(DownLoadAndInstallUpdateList, downloadStatus, hasDock);
        }
    }
}
