/*
 * Builds the status, progress and package-list responses that clients poll during check, download
 * and install, reading the persisted stage, package statuses and cached install percent from the
 * task-list database singleton and joining package IDs with update metadata from the plugin
 * database. It also prunes pending package IDs against a fresh local query of available updates.
 * It sets up the scheduled tasks (a delayed one-time task, the recurring schedule and defer tasks)
 * according to whether the machine is controlled by LDM, and maps between client IDs and app
 * names. Instance fields such as IsCancelingWhenChecking, _IsReportProgress,
 * IsCheckingOrInstalling and the schedule and defer agents are shared with the rest of the partial
 * class.
 */
using Client;
using Common;
using Common.Config.ConfigSettings;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.IpcCommunication;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using GarneVel.SystemUpdateAddin.UpdateContentCache;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.UtilitiesExtensions.ProgressUtil;
using Evritra.WPF.Common;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Engine.Communication;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Logic.Delegate;
using Tvsu.Util;
using static Tvsu.Util.MetricEventFactory;
using Tvt.ConfigScheduledTask;
using Tvt.FileDownloader;
using Tvt.Util;
using Tvt.Util.Enum;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        #region Get progress information for each stage (check,download,install) and get the result of check for update
        /// <summary>
        /// Gets the status code by overriding in order: it starts as Success, becomes
        /// CancelInstallSuccessful when the options ask for it and the scheduled download and
        /// install was canceled, then CancelCheckUpdateSuccessful while a check cancellation is
        /// pending, and Failure if anything in the try block throws. Percentage is copied into
        /// whichever progress block is filled, without parsing.
        /// </summary>
        public SystemUpdateStatusResponse ConstructSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress, DownloadProgressResponse downloadprogress, InstallProgressResponse installprogress, Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            SystemUpdateStatusResponse sysupdatestatusresponse = new SystemUpdateStatusResponse();
            sysupdatestatusresponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.Success).ToString();
            // ConfigOptionsOrDefault is only consulted when an options array is passed, so a null
            // array never reports a scheduled cancellation.
            if (systemUpdateOptions != null && SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions).CheckScheduleUpdateStatus)
            {
                if (ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
                {
                    sysupdatestatusresponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.CancelInstallSuccessful).ToString();
                }
            }
            try
            {
                // The stored stage is compared with enum member names through ToString, so it must
                // match them exactly, including lowercase names such as installing and
                // downloading.
                string status = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                // Once the stage is back to None, the cancel-while-checking flag is cleared, so
                // later polls stop reporting the cancellation.
                if (Tvsu.Engine.UpdateTaskStage.None.ToString() == status)
                {
                    IsCancelingWhenChecking = false;
                    LogUtil.Logger.Info("IsCancelingWhenChecking set false!");
                }
                // Runs after the scheduled-cancel check, so a pending check cancellation wins over
                // CancelInstallSuccessful.
                if (IsCancelingWhenChecking)
                {
                    sysupdatestatusresponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.CancelCheckUpdateSuccessful).ToString();
                }
                // Canceling and rolled-back stages are reported as None, so the client sees an
                // idle state instead of these intermediate stages.
                if (Tvsu.Engine.UpdateTaskStage.DownloadOrInstallCanceling.ToString() == status || Tvsu.Engine.UpdateTaskStage.Rolledback.ToString() == status)
                {
                    sysupdatestatusresponse.status = Tvsu.Engine.UpdateTaskStage.None.ToString();
                }
                else
                {
                    sysupdatestatusresponse.status = status;
                }
                string thisdllpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(this.GetType()).Location) + @"\EvritraSystemUpdateAddin.dll";
                if (System.IO.File.Exists(thisdllpath))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(thisdllpath);
                    sysupdatestatusresponse.pluginVersion = info.ProductMajorPart.ToString() + "." + info.ProductMinorPart.ToString() + "." + info.ProductBuildPart.ToString() + "." + info.ProductPrivatePart.ToString();
                }
                // Only the block that matches the progress type is filled; a null argument for
                // that type leaves the block empty without an error.
                switch (progresstype)
                {
                    case PROGRESS_TYPE.DetectInstallProgress:
                        DetectInstallProgress detectInstallProgress = new DetectInstallProgress();
                        detectInstallProgress.ProgressinPercentage = Percentage;
                        sysupdatestatusresponse.detectInstallProgress = detectInstallProgress;
                        // Install progress is sent alongside detect progress, using the last
                        // cached install percent.
                        int percent = new UpateTaskListDataBase().GetCachedInstallPercent();
                        InstallProgress installProgress = new InstallProgress();
                        installProgress.ProgressinPercentage = percent.ToString();
                        sysupdatestatusresponse.installprogress = installProgress;
                        break;
                    case PROGRESS_TYPE.SearchProgress:
                        if (searchprogress != null)
                        {
                            SearchProgress sp = new SearchProgress();
                            sp.CurrentStep = searchprogress.CurrentStep.ToString();
                            sp.ProgressinPercentage = Percentage;
                            sysupdatestatusresponse.searchprogress = sp;
                        }
                        break;
                    case PROGRESS_TYPE.DownloadProgress:
                        if (downloadprogress != null)
                        {
                            DownloadProgress dp = new DownloadProgress();
                            dp.DownloadedSize = downloadprogress.DownloadSize;
                            dp.TotalSize = downloadprogress.TotalSize;
                            dp.ProgressinPercentage = Percentage;
                            dp.PendingDownloadPackagesNumber = downloadprogress.TotalNumber;
                            sysupdatestatusresponse.downloadprogress = dp;
                        }
                        break;
                    case PROGRESS_TYPE.InstallProgress:
                        if (installprogress != null)
                        {
                            InstallProgress ip = new InstallProgress();
                            ip.CurrentlyInstallPackageID = installprogress.PackageID;
                            ip.InstalledpackagesNumber = installprogress.DownloadNumber;
                            ip.PendingInstallPackagesNumber = installprogress.TotalNumber;
                            ip.ProgressinPercentage = Percentage;
                            sysupdatestatusresponse.installprogress = ip;
                        }
                        break;
                    default:
                        // Progress types without their own case, None among them, reset the cached
                        // install percent to 0.
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                        break;
                }
                // The package list and check result are attached when progress reporting is on or
                // a download or install is under way.
                if (_IsReportProgress || Tvsu.Engine.UpdateTaskStage.installing.ToString() == status || Tvsu.Engine.UpdateTaskStage.downloading.ToString() == status)
                {
                    // Search and None progress types never carry the package list.
                    if (PROGRESS_TYPE.SearchProgress != progresstype && PROGRESS_TYPE.None != progresstype)
                    {
                        PackageItem[] packageItem = GetUpdateTaskList();
                        if (packageItem != null && packageItem.Length > 0)
                        {
                            sysupdatestatusresponse.itemlist = packageItem;
                            // Reboot is flagged only when the database records a need for it, the
                            // system has not restarted since, and no check or install is running.
                            if (UpateTaskListDataBase.Instance.GetRebootNeeded() && !SystemStateManager.IsSystemRestarted() && !IsCheckingOrInstalling)
                            {
                                sysupdatestatusresponse.RebootNeeded = true;
                            }
                        }
                    }
                    sysupdatestatusresponse.checkforupdatesresult = UpateTaskListDataBase.Instance.GetCheckForUpdatesResult();
                }
                else
                {
                    // When no progress type is given but an install is running in this instance,
                    // the cached install percent is reported as install progress; otherwise it is
                    // reset to 0.
                    if (PROGRESS_TYPE.None == progresstype && Tvsu.Engine.UpdateTaskStage.installing.ToString() == status && GetInstanceRunningValue())
                    {
                        int percent = UpateTaskListDataBase.Instance.GetCachedInstallPercent();
                        InstallProgress installProgress = new InstallProgress();
                        installProgress.ProgressinPercentage = percent.ToString();
                        sysupdatestatusresponse.installprogress = installProgress;
                    }
                    else if (PROGRESS_TYPE.None == progresstype && (Tvsu.Engine.UpdateTaskStage.installing.ToString() != status || !GetInstanceRunningValue()))
                    {
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                    }
                }
                // The trigger comes from the stored launch mode, defaulting to user_interface.
                sysupdatestatusresponse.trigger = GetTrigger();
            }
            catch (Exception e)
            {
                // The partly filled response is still returned, with only its status code turned
                // into Failure.
                sysupdatestatusresponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.Failure).ToString();
                LogUtil.Logger.Info("Exception: ConstructSystemUpdateStatusResponse " + e.Message);
            }

            return sysupdatestatusresponse;
        }

        /// <summary>
        /// Construct update packages response object
        /// </summary>
        private PackageItem[] GetUpdateTaskList()
        {
            // A null status list yields null, while an empty one yields an empty array.
            UpdateStatusItem[] itemlist = UpateTaskListDataBase.Instance.GetUpdateStatusList();
            if (itemlist == null)
            {
                return null;
            }

            Dictionary<string, Update> stringUpdateMap = new Dictionary<string, Update>();
            Dictionary<Update, string> updateToRemoteUrlMap = new Dictionary<Update, string>();
            // Both maps are filled by reference; only the package-ID-to-update map is used here.
            PluginDataBase.Instance.GetPluginDataBase(ref stringUpdateMap, ref updateToRemoteUrlMap);

            int index = 0;
            ArrayList list = new ArrayList();
            foreach (var item in itemlist)
            {
                // Status entries without metadata in the plugin database are skipped, and the
                // index counts only kept entries, so indexes stay contiguous: statuses A, B, C
                // with B unknown give A index "0" and C index "1".
                if (stringUpdateMap.ContainsKey(item.PackageID))
                {
                    PackageItem packageitem = new PackageItem();
                    packageitem.PackageItemIndex = index.ToString();
                    packageitem.PackageID = item.PackageID;

                    string localstatus = UpateTaskListDataBase.GetStatusStringForResponse(item.Status);
                    packageitem.PackageState = localstatus;
                    // A package still recorded as installing after a restart is shown as
                    // Installing, whatever the mapped status string is.
                    if (item.Status == UpdateTaskStatus.installing.ToString() && SystemStateManager.IsSystemRestarted())
                    {
                        packageitem.PackageState = UpdateStatusValue.Installing;
                    }

                    var tvtUpdate = stringUpdateMap[item.PackageID];
                    packageitem.PackageName = tvtUpdate.Package.Name;
                    packageitem.PackageDisplayName = tvtUpdate.Title;
                    packageitem.PackageVersion = tvtUpdate.Package.Version;
                    packageitem.DiskSpaceRequired = tvtUpdate.DiskSpaceNeeded.ToString();
                    packageitem.PackageVendor = tvtUpdate.Package.Vendor.VendorValue;
                    try
                    {
                        // InstallDate is taken as ticks and formatted in sortable "s" form
                        // (yyyy-MM-ddTHH:mm:ss); if the lookup fails, the current time is used
                        // instead.
                        var dbUpdate = DataBase.Instance.GetUpdate(tvtUpdate);
                        packageitem.InstallDate = new DateTime(dbUpdate.InstallDate).ToString("s");
                        LogUtil.Logger.Info($"GetUpdateTaskList package installdate: {dbUpdate.InstallDate}, package id:{item.PackageID}");
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error($"exception when trying to fetch install date. message={e.Message}");
                        packageitem.InstallDate = DateTime.Now.ToString("s");
                    }
                    
                    // Only the first readme entry is considered.
                    IList readmefilename = tvtUpdate.GetReadmeFiles();
                    if (readmefilename.Count > 0)
                    {
                        FileToDownloadBean readmefile = (FileToDownloadBean)readmefilename[0];
                        if (readmefile != null)
                        {
                            //Update.xml may contain both HTML and XML readme file.
                            //However, if readme is in HTML format, suss will only download HTML file.
                            if (!readmefile.ServerPath.EndsWith(".html") || EnvironmentManager.Instance.IsReadmeHtmlSupported)
                            {
                                packageitem.ReadmeUrl = readmefile.ServerPath;
                            }
                        }
                    }

                    // Severity fills both PackageType and PackageSeverity with the same value;
                    // Type is overwritten further down when a package type is present.
                    if (tvtUpdate.Package.Severity != null)
                    {
                        packageitem.PackageType = tvtUpdate.Package.Severity.Type.ToString();
                        packageitem.PackageSeverity = tvtUpdate.Package.Severity.Type.ToString();
                    }

                    if (tvtUpdate.Package.Reboot != null)
                    {
                        packageitem.PackageRebootType = tvtUpdate.Package.Reboot.Type.ToString();
                    }

                    if (tvtUpdate.Package.ReleaseDate != null)
                    {
                        var releasedate = tvtUpdate.Package.ReleaseDate.Date;
                        // The month and day are zero padded, so year Y, month 3, day 7 becomes
                        // "Y-03-07".
                        packageitem.PackageReleaseDate = releasedate.Year.ToString() + "-" + releasedate.Month.ToString("00") + "-" + releasedate.Day.ToString("00");
                    }

                    if (tvtUpdate.Package.PackageType != null)
                    {
                        packageitem.Type = tvtUpdate.Package.PackageType.Type.ToString();
                    }

                    packageitem.PackageSize = tvtUpdate.DownloadSize.ToString(); //Size in Bytes
                    list.Add(packageitem);
                    index++;
                }
            }
            return list.ToArray(typeof(PackageItem)) as PackageItem[];
        }

        /// <summary>
        /// Parses the stored launch mode by enum member name; an empty value or one that fails to
        /// parse keeps the user_interface default, and a failure is only logged.
        /// </summary>
        public MetricEventFactory.Constants.Trigger GetTrigger()
        {
            MetricEventFactory.Constants.Trigger trigger = MetricEventFactory.Constants.Trigger.user_interface;

            string value = UpateTaskListDataBase.Instance.GetLaunchMode();
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    trigger = (MetricEventFactory.Constants.Trigger)Enum.Parse(typeof(MetricEventFactory.Constants.Trigger), value);
                }
                catch
                {
                    LogUtil.Logger.Info($"Fail to parse {value} to trigger");
                }
            }

            return trigger;
        }

        /// <summary>
        /// Only when the database asks for a refresh does it query the available updates locally
        /// and keep the pending IDs that still appear there; otherwise the input is returned
        /// unchanged. Pending [A, B, A] against available [A, C] returns [A] and removes B from the
        /// task list. If an exception is caught before the new list is assigned, the original input
        /// is returned.
        /// </summary>
        private async Task<string[]> GetRefreshedPendingUpdateList(string[] tempPendingList)
        {
            string[] pendingList = tempPendingList;
            try
            {
                if (UpateTaskListDataBase.Instance.NeedToRefreshUpdateList())
                {
                    LogUtil.Logger.Info("Refresh pending update list begin!");

                    List<string> arrayPendingList = tempPendingList.ToList();
                    List<string> newPendingList = new List<string>();
                    UpdateInformationRequest request = new UpdateInformationRequest
                    {
                        Language = "en"
                    };
                    var downloadAndInstallResult = await SystemUpdate_GetAvailableUpdates(request, mydelegate, ExecuteType.Local, true);
                    List<string> pendingRemovedList = new List<string>();
                    // A null or empty result means nothing is still available, so every pending ID
                    // is removed and an empty list is returned.
                    if (downloadAndInstallResult.UpdateInfo != null && downloadAndInstallResult.UpdateInfo.Length != 0)
                    {
                        foreach (string tempPendingPackageID in arrayPendingList)
                        {
                            bool find = false;
                            foreach (UpdateInformation xmlUpdate in downloadAndInstallResult.UpdateInfo)
                            {
                                if (tempPendingPackageID == xmlUpdate.PackageID)
                                {
                                    find = true;
                                    break;
                                }
                            }
                            if (!find)
                            {
                                pendingRemovedList.Add(tempPendingPackageID);
                            }
                            else
                            {
                                // Duplicate pending IDs are collapsed to one entry.
                                if (!newPendingList.Contains(tempPendingPackageID))
                                {
                                    newPendingList.Add(tempPendingPackageID);
                                }
                            }
                        }
                    }
                    else
                    {
                        pendingRemovedList = arrayPendingList;
                    }

                    if (pendingRemovedList.Count > 0)
                    {
                        // IDs no longer offered are dropped from the stored task list so they stop
                        // showing as pending.
                        UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(pendingRemovedList.ToArray());
                    }

                    pendingList = newPendingList.ToArray();

                    LogUtil.Logger.Info("Refresh pending update list end!");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception: GetRefreshedPendingUpdateList " + e.Message);
            }
            return pendingList;
        }

        #endregion

        #region check directory permission for general download folder
        /// <summary>
        /// check the permission for ProgramData/Evritra/Vantage/AddinData/EvritraSystemUpdateAddin/GeneralDownload
        /// </summary>
        public void CheckDirectoryPermission()
        {
            // Permissions are set before the GeneralDownload folder under the common application
            // data folder is checked.
            Utilities.SetDirectoryPermission();
            Utilities.CheckDirectoryPermission(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\Vantage\AddinData\EvritraSystemUpdateAddin\GeneralDownload"));
        }

        #endregion

        #region CreateSchedule
        /// <summary>
        /// Creates the delayed one-time task when needed, then chooses the schedule setup by LDM
        /// control. Without LDM, defer settings created by LDM are cleared and the regular schedule
        /// is created. Under LDM, the LDM schedule task is deleted and defer settings are cleared
        /// unless LDM created them. Null agents are skipped, and any exception is logged and sent
        /// as a metric instead of being thrown.
        /// </summary>
        public void CreateScheduleSubscription()
        {

            try
            {
                // Create App data folder if it doesn't exist
                if (!Directory.Exists(ConfigScheduleTaskSubscription.GetAppDataFolder()))
                {
                    Utilities.SetDirectoryPermission();
                }

                if (NeedCreateOnceTask())
                {
                    // On builds counted as Windows 11, the one-time task starts 90 minutes from
                    // now instead of 5; a call made at 10:00 schedules 11:30 or 10:05.
                    if (IsWin11())
                    {
                        CreateOnceTask(DateTime.Now.AddMinutes(90));
                    }
                    else
                    {
                        CreateOnceTask(DateTime.Now.AddMinutes(5));
                    }
                }

                if (!EnvironmentManager.Instance.IsControlledByLDM())
                {
                    if (this.IsDeferTaskCreatedByLDM())
                    {
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                        DeferralContext.Instance().Clear();
                    }
                    _ScheduleUpdateAgent?.CreateTaskSchedule();
                }
                else
                {
                    _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();

                    if (!this.IsDeferTaskCreatedByLDM())
                    {
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info(string.Format("Exception while handling CreateSchedule exception info:{0}", ex));
                SendScheduleSubscriptionMetric(string.Format("Exception while handling CreateSchedule exception info:{0}", ex));
            }
        }

        /// <summary>
        /// Passes the CREATEONCE verb and the start time in sortable "s" format to the
        /// scheduled-task helper.
        /// </summary>
        private static void CreateOnceTask(DateTime startTime)
        {
            ConfigScheduleTaskSubscription.Execute(new string[] { "CREATEONCE", startTime.ToString("s") });
        }

        /// <summary>
        /// Looks the task up by path in Task Scheduler and creates it, starting one minute from
        /// now, only if it is absent, so repeated calls do not add duplicates; both the service and
        /// the task are disposed.
        /// </summary>
        private static void CreatePendingUpdateOnceScheduleTask()
        {
            using (TaskService ts = new TaskService())
            {
                using (Microsoft.Win32.TaskScheduler.Task once = ts.GetTask(ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath))
                {
                    if (once == null)
                    {
                        LogUtil.Logger.Info($"CreatePendingUpdateOnceScheduleTask - Create {ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath} task!");
                        ConfigScheduleTaskSubscription.Execute(new string[] { "CREATE_PENDING_ONCE", DateTime.Now.AddMinutes(1).ToString("s") });
                    }
                    else
                    {
                        LogUtil.Logger.Info($"CreatePendingUpdateOnceScheduleTask - {ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath} is exist!");
                    }
                }
            }
        }


        /// <summary>
        /// Never asks for the task under LDM control or when the preload-only folder exists. The
        /// OnceTaskCreated registry marker gates the rest. With the plugin schedule XML present, it
        /// returns true only if the plugin's one-time task exists and never ran and the marker is
        /// empty; otherwise it writes the marker and returns false. Without the XML, an empty
        /// marker returns true. Every exception path returns false.
        /// </summary>
        private bool NeedCreateOnceTask()
        {
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return false;
            }
            if (Directory.Exists(_FolderOnlyHaveInPreloadOS))
                return false;

            bool result = false;
            string pluginOnceTaskPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
            try
            {
                RegistryHelper helper = new RegistryHelper();
                string taskCreated = helper.QueryValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", false);
                if (File.Exists(pluginOnceTaskPath))
                {
                    if (PluginRunOnceTaskExistsAndNeverRan() && string.IsNullOrEmpty(taskCreated))
                    {
                        return true;
                    }

                    // Writing the marker here means later calls return false on both branches, so
                    // the once task is no longer requested.
                    if (string.IsNullOrEmpty(taskCreated))
                    {
                        helper.WriteValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", "True");
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(taskCreated))
                    {
                        result = true;
                    }
                }
            }
            catch { ;}

            return result;
        }

        /// <summary>
        /// Checks the plugin's one-time task at its fixed scheduler path.
        /// </summary>
        static bool PluginRunOnceTaskExistsAndNeverRan()
        {
            if (ConfigScheduledTask.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan("Evritra\\ImController\\Plugins\\EvritraSystemUpdatePlugin_TVSUUpdateTask_Once"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares CurrentBuildNumber from the registry with 21000: "25000" gives true and "19000"
        /// false. TryParse sets the value to 0 on failure, so a missing or unparseable build gives
        /// false, as does any exception.
        /// </summary>
        private static bool IsWin11()
        {
            const int win11Build = 21000;
            bool result = false;

            try
            {
                string currentBuildString = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
                int currentBuildNumber = Int32.MaxValue;
                Int32.TryParse(currentBuildString, out currentBuildNumber);

                if (currentBuildNumber >= win11Build)
                {
                    result = true;
                }
            }
            catch { ;}

            return result;
        }

        #endregion

        #region Update Workflow Implementations

        /// <summary>
        /// Runs the download-and-install workflow on the thread pool and awaits it, so synchronous
        /// work inside it does not run on the caller's thread.
        /// </summary>
        public async Task<Tuple<DownloadAndInstallResponse, ProgressThread.ThreadStatus>> SystemUpdate_DownloadAndInstallUpdates(DownloadAndInstallRequest requestXml, uint sessionId, string clientId, Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, ConfirmOptions confirmOptions = null)
        {
            return await System.Threading.Tasks.Task.Run(() => DownloadAndInstallUpdatesAsync(requestXml, sessionId, clientId, intermediateResponseFunction, confirmOptions));
        }

        /// <summary>
        /// Returns null for a null or empty ID, the AppName of the first matching client entry, or
        /// the ID itself when no entry matches or the lookup throws.
        /// </summary>
        public string GetAppNameFromClientId(string clientId)
        {
            string appName = null;
            if (!string.IsNullOrEmpty(clientId))
            {
                appName = clientId;
                try
                {
                    var clientItem = EnvironmentUtilities.ClientItems.Where(item => item.ClientId == clientId).FirstOrDefault();
                    if (clientItem != null)
                    {
                        appName = clientItem.AppName;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("Exception when converting client id to app name: " + ex.ToString());
                }
            }
            return appName;
        }

        /// <summary>
        /// Reverse lookup of the first client entry with this app name; unlike the other direction
        /// there is no fallback, so an unknown name or a failed lookup returns null.
        /// </summary>
        public string GetClientIdFromAppName(string appName)
        {
            string clientId = null;
            if (!string.IsNullOrEmpty(appName))
            {
                try
                {
                    var clientItem = EnvironmentUtilities.ClientItems.Where(item => item.AppName == appName).FirstOrDefault();
                    if (clientItem != null)
                    {
                        clientId = clientItem.ClientId;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("Exception when converting app name to client id: " + ex.ToString());
                }
            }
            return clientId;
        }
        #endregion

        #region Other functions

        // Update the TaskList in case update activity has been cancelled
        private void RefreshUpdateTaskListAfterOrder(Update[] DownloadAndInstallList, Update[] OrderList)
        {
            // Marks the packages that were in the download-and-install list but not in the ordered
            // list as Completed in the task list; any exception is only logged.
            try
            {
                ArrayList list = new ArrayList();
                if (DownloadAndInstallList != null)
                {
                    if (OrderList != null)
                    {
                        // Items are compared by package ID only when the download list is longer
                        // than the order list: [A, B, C] against [A, C] marks B Completed, while
                        // equal lengths mark nothing.
                        if (DownloadAndInstallList.Length > OrderList.Length)
                        {
                            foreach (Update DIItem in DownloadAndInstallList)
                            {
                                bool found = false;
                                foreach (Update orderItem in OrderList)
                                {
                                    if (DIItem.Package.Id == orderItem.Package.Id)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)
                                {
                                    list.Add(DIItem);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no order list, every item in the download-and-install list is
                        // marked Completed.
                        list.AddRange(DownloadAndInstallList);
                    }
                }

                if (list.Count > 0)
                {
                    foreach (Update removeitem in (Update[])list.ToArray(typeof(Update)))
                    {
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(removeitem.Package.Id, UpdateTaskStatus.Completed);
                    }
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception RefreshUpdateTaskListAfterOrder :" + e.Message);
            }
        }
        #endregion
    }
}
