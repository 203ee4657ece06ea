/*
 * Runs a client's download-and-install request for system updates and turns it into a response
 * object plus a thread status. Each requested package ID is looked up in the plugin update
 * database and sorted into download-only, install-only or download-and-install arrays by its
 * action string. For cloud-app callers, download-and-install items may first show a confirmation
 * dialog, and declining it either schedules a deferral or cancels. Otherwise
 * StartDownLoadAndInstall does the work, and the shared task list from UpateTaskListDataBase is
 * read back into per-package result items, an overall status and a reboot flag. The nested enums
 * and delegates support this flow and its progress callbacks.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Job.IUA;
using Tvsu.Logic;
using Tvsu.Util;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract.DataContainer;
using Evritra.Modern.CommonLibrary.TelemetryProxy;
using Evritra.Modern.CommonLibrary.TelemetryProxy.Contract.SystemUpdate;
using Tvt.XmlPackageProcessor;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;
using Microsoft.Win32;
using Common;
using System.Security.Principal;
using System.Security;
using Evritra.Systems.CommonSingleton;
using Tvt.Util;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Windows.Forms;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.Config;
using Common.AddinSettings;
using Evritra.CertificateValidation;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Returns the response and a ThreadStatus, which starts as Success. When requestXml is
        /// null, nothing is processed and the empty response comes back with Success. Any exception
        /// is caught and logged, and the method returns whatever was filled in so far.
        /// </summary>
        public async Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdates(Action<Response> intermediateResponseFunction, DownloadAndInstallRequest requestXml, string clientId, uint sessionId, GarneVel.SystemUpdateAddin.Config.ConfirmOptions confirmOptions)
        {
            var downloadAndInstallResponse = new DownloadAndInstallResponse();
            var threadStatus = ThreadStatus.Success;

            // Resets the shared cached install percentage so progress for this run starts at zero.
            UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);

            bool bAvailableUpdate = false;
            // Stores the current Vantage version in EnvironmentManager before any update work
            // begins.
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref bAvailableUpdate);
            // The preload flag is the string "yes" or "no", chosen only by whether this log file
            // exists on disk.
            EnvironmentManager.IsPreloadSystem = File.Exists(@"C:\Windows\modules.log") ? "yes" : "no";

            try
            {
                // Sets the shared DataBase flag bClear to false before the request is processed.
                DataBase.bClear = false;

                // With a null callback, the field keeps whatever delegate an earlier call stored,
                // so intermediate responses may still go to that earlier callback.
                if (intermediateResponseFunction != null)
                {
                    // Wraps the caller's callback in the StdCall delegate type and stores it in a
                    // field, where other methods of the agent can send intermediate responses
                    // through it.
                    _downloadandinstalldelegate = new downloadAndinstallDelegate(intermediateResponseFunction);
                }

                if (requestXml != null)
                {
                    ArrayList directDownloadList = new ArrayList();
                    ArrayList directInstallList = new ArrayList();
                    ArrayList directDownloadAndInstallList = new ArrayList();

                    Update[] downloadArray = null;
                    Update[] installArray = null;
                    Update[] downloadAndInstallArray = null;
                    // Two maps in opposite directions are filled by reference from the plugin
                    // database: package ID to Update and Update to package ID. Only the first is
                    // used to resolve requested IDs.
                    Dictionary<string, Update> dicPackageIDToUpdate = new Dictionary<string, Update>();
                    Dictionary<Update, string> dicUpdateToPackageID = new Dictionary<Update, string>();

                    PluginDataBase.Instance.GetPluginDataBase(ref dicPackageIDToUpdate, ref dicUpdateToPackageID);

                    // The upper bound j is read once from the request's item count. Every item is
                    // trimmed and then matched against the enum names.
                    for (int i = 0, j = requestXml.UpdateItem.Length; i < j; i++)
                    {
                        string packageID = requestXml.UpdateItem[i].PackageID.Trim();
                        string action = requestXml.UpdateItem[i].action.Trim();

                        // Items whose trimmed ID or action is empty are skipped without a log
                        // entry.
                        if (packageID != String.Empty && action != String.Empty)
                        {
                            // The match is an exact, case-sensitive comparison with the enum
                            // member name. "DownloadOnly" matches, but "downloadonly" falls
                            // through to the final else and is only logged. A repeated package ID
                            // adds the same Update to a list again.
                            if (action.Equals(DownloadInstallAciton.DownloadOnly.ToString()))
                            {
                                if (dicPackageIDToUpdate.ContainsKey(packageID))
                                {
                                    directDownloadList.Add(dicPackageIDToUpdate[packageID]);
                                }
                                else
                                {
                                    LogUtil.Logger.Info(string.Format("AvailableupdateList is not containskey DownloadOnlyList PackageID:{0}", packageID));
                                }
                            }
                            else if (action.Equals(DownloadInstallAciton.InstallOnly.ToString()))
                            {
                                if (dicPackageIDToUpdate.ContainsKey(packageID))
                                {
                                    directInstallList.Add(dicPackageIDToUpdate[packageID]);
                                }
                                else
                                {
                                    LogUtil.Logger.Info(string.Format("AvailableupdateList is not containskey InstallOnlyArray PackageID:{0}", packageID));
                                }
                            }
                            else if (action.Equals(DownloadInstallAciton.DownloadAndInstall.ToString()))
                            {
                                if (dicPackageIDToUpdate.ContainsKey(packageID))
                                {
                                    directDownloadAndInstallList.Add(dicPackageIDToUpdate[packageID]);
                                }
                                else
                                {
                                    LogUtil.Logger.Info(string.Format("AvailableupdateList is not containskey DownloadAndInstallArray PackageID:{0}", packageID));
                                }
                            }
                            else
                            {
                                // This branch also catches the Canceled member's name, because no
                                // branch handles it.
                                LogUtil.Logger.Info("have not found action:" + action);
                            }
                        }
                    }

                    // ArrayList.ToArray(Type) builds a typed Update[], so an empty list gives an
                    // empty array rather than null.
                    downloadArray = directDownloadList.ToArray(typeof(Update)) as Update[];
                    installArray = directInstallList.ToArray(typeof(Update)) as Update[];
                    downloadAndInstallArray = directDownloadAndInstallList.ToArray(typeof(Update)) as Update[];

                    // Log
                    LogDownloadAndInstallUpdatesInfo(downloadArray, installArray, downloadAndInstallArray);

                    // flag decides whether the work runs and is only cleared when a dialog is
                    // declined. isSUH stays true unless the caller resolves to a cloud app, and it
                    // is passed on when the task list is created.
                    bool flag = true;
                    string appName = null;
                    bool isSUH = true;

                    // A null or empty clientId skips every dialog, leaves appName null and goes
                    // straight on with flag true.
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        appName = GetAppNameFromClientId(clientId);
                        if (EnvironmentUtilities.ClientItems.ContainsCloudApp(appName))
                        {
                            // Deferral is treated as enabled only when the defer agent exists and
                            // its nullable setting is true. Null at either level counts as false.
                            bool deferUpdateEnabled = _DeferUpdatesAgent != null ? _DeferUpdatesAgent.DeferUpdateEnabled ?? false : false;

                            // Set when the defer agent is missing or its setting is still null,
                            // meaning no enabled or disabled value has been recorded. It is passed
                            // to the dialog helper.
                            bool deferCloudAppDialogDontAskAgainFlag =
                                _DeferUpdatesAgent == null || _DeferUpdatesAgent.DeferUpdateEnabled == null;


                            isSUH = false;

                            // Only download-and-install items can trigger a confirmation dialog.
                            // Download-only and install-only items never prompt.
                            if (downloadAndInstallArray != null && downloadAndInstallArray.Length > 0)
                            {
                                LogUtil.Logger.Info("LDM: start to download and install updates!");
                                SUMessageBox.Win32DialogResult popwinResult = SUMessageBox.Win32DialogResult.UnExpected;
                                var availableUpdateIds = downloadAndInstallArray.Select(u => u.Package.Id).ToArray();
                                string[] normalUpdateIds = new string[0];
                                bool RebootRequired = false;
                                bool RebootRequest = false;
                                bool ShutdownRequest = false;
                                // SeparateListByRebootType fills normalUpdateIds and the three
                                // reboot flags by reference and returns the set of IDs passed to
                                // the dialog for notification.
                                var toNotifyUpdateIdSet = SeparateListByRebootType(availableUpdateIds, ref normalUpdateIds, ref RebootRequired, ref RebootRequest, ref ShutdownRequest);
                                // Keeps the available IDs that are absent from normalUpdateIds.
                                // For example, available {A, B, C} with normalUpdateIds {B} gives
                                // {A, C}.
                                var normalupdatelist = availableUpdateIds.Where(updateId => !normalUpdateIds.Contains(updateId)).ToArray();
                                // A required reboot shows the dialog even when the filtered list
                                // is empty. If no reboot is required and that list is empty, no
                                // dialog appears and flag stays true.
                                if (RebootRequired == true) //Notify must do operation, shall be reboot now case. 
                                {
                                    // Any answer other than OK_YES clears flag, so nothing is
                                    // downloaded. The request then goes down either the deferral
                                    // path or the cancel path further on.
                                    popwinResult = IsContinueAfterPopNotifyMessageBox(normalupdatelist, toNotifyUpdateIdSet, deferUpdateEnabled, appName, true, false, deferCloudAppDialogDontAskAgainFlag, RebootRequired);
                                    if (popwinResult != SUMessageBox.Win32DialogResult.OK_YES)
                                    {
                                        flag = false;
                                        // In the Do Not Disturb case, each download-and-install
                                        // package is recorded as an install failure in the key
                                        // process log, under the Install phase and InstallFail
                                        // sub-phase.
                                        if (popwinResult == SUMessageBox.Win32DialogResult.CanceledForDND)
                                        {
                                            LogUtil.Logger.Info("LDO Update cancelled as notifications are not allowed.");
                                            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.Install);
                                            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.InstallFail);
                                            foreach (var update in downloadAndInstallArray)
                                            {
                                                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                                KeyProcessLogger.Instance.LogFailInfo("The update was canceled because the OS is in Do Not Disturb mode.", null);
                                            }
                                        }
                                    }
                                }
                                else if (normalupdatelist != null && normalupdatelist.Length > 0) //Shall be user choose shutdown now or custom mode. 
                                {
                                    // Same dialog call as the reboot-required branch. The last
                                    // argument is a literal true here, because RebootRequired is
                                    // false on this path.
                                    popwinResult = IsContinueAfterPopNotifyMessageBox(normalupdatelist, toNotifyUpdateIdSet, deferUpdateEnabled, appName, true, false, deferCloudAppDialogDontAskAgainFlag, true);
                                    if (popwinResult != SUMessageBox.Win32DialogResult.OK_YES)
                                    {
                                        flag = false;
                                        if (popwinResult == SUMessageBox.Win32DialogResult.CanceledForDND)
                                        {
                                            LogUtil.Logger.Info("LDO Update cancelled as notifications are not allowed.");
                                            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.Install);
                                            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.InstallFail);
                                            foreach (var update in downloadAndInstallArray)
                                            {
                                                KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(update.Id, update.Source, update.Package.Reboot.Type, update.Package.Version, update.Title);
                                                KeyProcessLogger.Instance.LogFailInfo("The update was canceled because the OS is in Do Not Disturb mode.", null);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // flag is still true for non-cloud callers, for calls without a clientId, and
                    // for cloud callers who either had no dialog or accepted it.
                    if (flag)
                    {
                        // When the user goes ahead while deferral is enabled, stored deferral
                        // state is cleared before the update starts.
                        if (EnvironmentUtilities.ClientItems.ContainsCloudApp(appName) && _DeferUpdatesAgent != null)
                        {
                            if (_DeferUpdatesAgent.DeferUpdateEnabled != null)
                            {
                                if (_DeferUpdatesAgent.DeferUpdateEnabled.Value == true)
                                {
                                    _DeferUpdatesAgent?.Clear();
                                }
                            }
                        }

                        // The shared task list is built from the download-and-install array before
                        // the work starts. Its entries are what GetUpdateStatusList returns once
                        // the await finishes.
                        UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(downloadAndInstallArray, sessionId, appName, isSUH);

                        // Item1 is the resulting update list, Item2 the thread status and Item3
                        // whether the run went ahead. False is handled as a user cancel.
                        var updateTaskResult =
                              await StartDownLoadAndInstall(downloadArray, installArray, downloadAndInstallArray, confirmOptions);
                        var updateTaskStatus = UpateTaskListDataBase.Instance.GetUpdateStatusList();

                        // installArray is replaced by the returned updates. Later lookups use
                        // updateTaskResult.Item1 directly.
                        installArray = updateTaskResult.Item1;
                        if (updateTaskResult.Item3)
                        {
                            // The thread status comes from the task run only when Item3 is true.
                            // Otherwise it becomes Cancel in the else branch.
                            threadStatus = updateTaskResult.Item2;

                            if (updateTaskStatus != null)
                            {
                                // The result array is sized to the status list, and nCount fills
                                // it in order. An item skipped by the continue below leaves its
                                // slot null.
                                ResultItem[] ri = new ResultItem[updateTaskStatus.Length];
                                // bFailed is declared once for the whole loop and never reset.
                                // After one failure, every later item also goes through the cancel
                                // block, and the overall status is marked failed.
                                var bFailed = false;
                                uint nCount = 0;

                                foreach (var updt in updateTaskStatus)
                                {
                                    var ri_item = new ResultItem();
                                    ri_item.PackageID = updt.PackageID;
                                    // Default install date is the current local time in the "s"
                                    // sortable format. It is overwritten below whenever Item1 is
                                    // not null.
                                    ri_item.InstallDate = DateTime.Now.ToString("s");
                                    if (updateTaskResult.Item1 != null)
                                    {
                                        // Finds the returned updates whose Id equals this status
                                        // entry's package ID.
                                        var results = updateTaskResult.Item1.Where(i => i.Id == updt.PackageID).ToArray();
                                        var installTimestamp = 0L;
                                        if (results.Length > 0)
                                        {
                                            // Fresh maps are filled from the plugin database for
                                            // each matching item, so the Update stored there can
                                            // be passed to DataBase.GetUpdate to read its stored
                                            // install timestamp.
                                            var updateIdToUpdateMap = new Dictionary<string, Update>();
                                            var updateToUpdateIdMap = new Dictionary<Update, string>();
                                            PluginDataBase.Instance.GetPluginDataBase(ref updateIdToUpdateMap, ref updateToUpdateIdMap);
                                            Update update = null;
                                            if (updateIdToUpdateMap.ContainsKey(updt.PackageID))
                                            {
                                                update = updateIdToUpdateMap[updt.PackageID];
                                                if (update != null)
                                                {
                                                    try
                                                    {
                                                        var resultUpdate = DataBase.Instance.GetUpdate(update);
                                                        // Only a non-negative stored InstallDate is copied.
                                                        // A failed lookup is logged and leaves the timestamp
                                                        // at 0.
                                                        if (resultUpdate != null && resultUpdate.InstallDate >= 0)
                                                        {
                                                            installTimestamp = resultUpdate.InstallDate;
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        LogUtil.Logger.Error($"exception when trying to fetch install date. message={e.Message}");
                                                    }

                                                }
                                            }
                                        }

                                        // Date priority: the returned update's InstallDate if
                                        // positive, then the stored timestamp if positive, then
                                        // the current time. Both values go through new
                                        // DateTime(long), so they are read as ticks. For example,
                                        // 0 and 0 fall through to now.
                                        ri_item.InstallDate = results.Length > 0 && results[0].InstallDate > 0 ? new DateTime(results[0].InstallDate).ToString("s") :
                                            installTimestamp > 0 ? new DateTime(installTimestamp).ToString("s") : DateTime.Now.ToString("s");

                                        LogUtil.Logger.Info($"SystemUpdate_DownloadAndInstallUpdates installdate:{ri_item.InstallDate}, installtime: {installTimestamp}");

                                    }

                                    UpdateTaskStatus status;

                                    try
                                    {
                                        // Enum.Parse is case-sensitive here. A status string that
                                        // does not parse is logged, and the item is left out of
                                        // the response array.
                                        status = (UpdateTaskStatus)Enum.Parse(typeof(UpdateTaskStatus), updt.Status);
                                    }
                                    catch
                                    {
                                        LogUtil.Logger.Info("haven't found status:" + updt.Status);
                                        continue;
                                    }

                                    // Only downloadfailed, installfailed and UserCanceled set
                                    // bFailed. Success and the two waiting states do not. An
                                    // unlisted enum value is logged and leaves actionResult unset.
                                    switch (status)
                                    {
                                        case UpdateTaskStatus.installed:
                                            ri_item.actionResult = DownloadInstallResult.Success.ToString();
                                            break;
                                        case UpdateTaskStatus.downloadfailed:
                                            ri_item.actionResult = DownloadInstallResult.DownloadFailed.ToString();
                                            bFailed = true;
                                            break;
                                        case UpdateTaskStatus.installfailed:
                                            ri_item.actionResult = DownloadInstallResult.InstallFailed.ToString();
                                            bFailed = true;
                                            break;
                                        case UpdateTaskStatus.UserCanceled:
                                            ri_item.actionResult = DownloadInstallResult.Canceled.ToString();
                                            bFailed = true;
                                            break;
                                        case UpdateTaskStatus.WaitingDownload:
                                            // Waiting states are turned into response text by the
                                            // task list database helper rather than by a
                                            // DownloadInstallResult name.
                                            ri_item.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.WaitingDownload.ToString());
                                            break;
                                        case UpdateTaskStatus.WaitingInstall:
                                            ri_item.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.WaitingInstall.ToString());
                                            break;
                                        default:
                                            LogUtil.Logger.Info("haven't found status:" + updt.Status);
                                            break;
                                    }

                                    if (bFailed)
                                    {
                                        //if any one package is failed, it will cancel download left.
                                        PackageInstallerProcess pip = new PackageInstallerProcess();

                                        // Cancels the first returned update whose Id matches this
                                        // entry. ChangePendingStatus still runs even when no
                                        // update matches.
                                        List<Update> updateList = updateTaskResult.Item1.Where(u => u.Id == updt.PackageID).ToList();
                                        if (updateList != null && updateList.Count > 0)
                                        {
                                            Update update = updateList[0];
                                            if (update != null)
                                            {
                                                pip.CancelUpdate(update);
                                            }
                                        }

                                        pip.ChangePendingStatus();
                                    }

                                    ri[nCount++] = ri_item;
                                }

                                // The overall status is the numeric ResultStatus value written as
                                // a decimal string. One failed, canceled or failed-download item
                                // makes the whole response DownloadAndInstallationFailed.
                                if (bFailed == true)
                                {
                                    downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.DownloadAndInstallationFailed).ToString();
                                }
                                else
                                {
                                    downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.Success).ToString();
                                }
                                downloadAndInstallResponse.UpdateResultItem = ri;
                            }
                            else
                            {
                                // A null status list after a completed run is reported as an
                                // exception status, and the shared task stage is reset to None.
                                downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.ExceptionDownloadAndInstall).ToString();
                                LogUtil.Logger.Info("Exception StartDownLoadAndInstall");
                                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                            }

                            // A reboot is reported only if some returned update both installed
                            // successfully and has reboot type Reboot or Pending. Failed installs
                            // of reboot packages do not set it.
                            if (updateTaskResult.Item1 != null && updateTaskResult.Item1.Count(u => (u.Package.Reboot.Type == RebootType.Reboot || u.Package.Reboot.Type == RebootType.Pending) &&
                                u.Status == UpdateStatus.INSTALL_SUCCESSFUL) > 0)
                            {
                                downloadAndInstallResponse.RebootNeeded = true;
                            }
                        }
                        else
                        {
                            // Item3 false means the task run did not go ahead. This is reported as
                            // a cancel with thread status Cancel.
                            LogUtil.Logger.Info("User cancel install the updates");
                            threadStatus = ThreadStatus.Cancel;
                            downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.CancelDownloadAndInstallation).ToString();
                        }

                    }
                    else
                    {
                        // The declined-dialog path becomes a deferral only for a cloud app whose
                        // defer setting is explicitly true. Every other decline is a plain cancel.
                        if (EnvironmentUtilities.ClientItems.ContainsCloudApp(appName) && _DeferUpdatesAgent != null
                            && _DeferUpdatesAgent.DeferUpdateEnabled != null && _DeferUpdatesAgent.DeferUpdateEnabled.Value == true)
                        {
                            // Creates the deferral task before saving the request context.
                            CreateDeferTask(true);

                            var deferralContextData = new DeferralContext.DeferralContextData();
                            // The context holds the caller's request object itself, and AppName is
                            // written onto that same object before DeferralContext saves it.
                            deferralContextData.downloadAndInstallRequest = requestXml;
                            deferralContextData.downloadAndInstallRequest.AppName = appName;
                            DeferralContext.Instance().Save(deferralContextData);

                            // A deferral also reports thread status Cancel, but with its own
                            // DeferDownloadAndInstallation response status.
                            threadStatus = ThreadStatus.Cancel;
                            downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.DeferDownloadAndInstallation).ToString();
                        }
                        else
                        {
                            LogUtil.Logger.Info("LDM: User cancel download and install updates!");
                            threadStatus = ThreadStatus.Cancel;
                            downloadAndInstallResponse.Status = Convert.ToUInt32(ResultStatus.CancelDownloadAndInstallation).ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the request object and the full exception text. The thread status keeps
                // whatever value it had when the exception was thrown.
                LogUtil.Logger.Info(string.Format("Exception while handling DownloadAndInstallUpdates contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            // Both values are returned together, whether the work ran, was canceled or deferred,
            // or threw.
            return Tuple.Create(downloadAndInstallResponse, threadStatus);
        }



        #region enum

        /// <summary>
        /// Unknown is pinned to 0, and the later members count up from it in declaration order.
        /// </summary>
        public enum TriggerType
        {
            Unknown = 0,
            AutoUpdate,
            DeferTask,
            DockAttachEvent,
            SUHelper,
            PendingTask,
            RunonceTask,
            Schedule,
            Prefetch,
            PrefetchForContract
        }

        public enum MSG_TYPE
        {
            GetAvailableUpdate,
            DownloadAndInstall,
        }

        public enum PROGRESS_TYPE
        {
            DetectInstallProgress,
            SearchProgress,
            DownloadProgress,
            InstallProgress,
            None
        }
        public enum Result
        {
            Success,
            Failure,
        }
        public enum ScheduleType
        {
            None,
            Weekly,
            Once,
            Defer
        }
        public enum ExitCode
        {
            SUCCESS = 0,
            INVALID_PARAMETER = 1,
            NO_SUCH_DEVINST = 2,
            NO_MORE_ITEMS = 3,
            ACCESS_DENIED = 4,
            IN_WOW64 = 5,
        };

        public enum MetricsSwitch
        {
            YES,
            NO
        }

        /// <summary>
        /// Member names are compared as strings with each request item's action field, so renaming
        /// a member changes which request strings are accepted. Canceled is not matched by any
        /// branch of the sorting loop.
        /// </summary>
        public enum DownloadInstallAciton
        {
            DownloadOnly,
            InstallOnly,
            DownloadAndInstall,
            Canceled,
        }

        /// <summary>
        /// Member names, obtained through ToString, become each result item's actionResult text in
        /// the response.
        /// </summary>
        public enum DownloadInstallResult
        {
            Success,
            DownloadFailed,
            InstallFailed,
            Queued,
            Canceled,
        }

        #endregion Enum

        # region Download and Install related Delegate functions 
        // needed for intermediate results
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void downloadAndinstallDelegate(Response response);

        // needed for intermediate results
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void getAvailableUpdatesDelegate(Response response);

        // needed for intermediate results
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void systemUpdateStatusDelegate(Response response);

        #endregion
    }
}
