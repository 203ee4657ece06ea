/*
 * Answers the system update agent's read-only queries: how many critical updates are pending, the
 * fixed update parameters, install history taken from two different stores, the last scan, install
 * and next scheduled scan times, the ignored-updates list and the free disk space.
 * GetCriticalUpdateNumber either runs a fresh remote check through
 * SystemUpdate_GetAvailableUpdates or reads cached update statuses from the SuSdk singleton. In
 * both cases it keeps only critical updates whose co-requisites pass a severity test. The history
 * queries flatten each update into an ordered name/value attribute list after sorting by install
 * date, oldest first. The query methods catch exceptions, log them and return a response object
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ConfigScheduledTask;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using TaskScheduler;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Sdk;
using Tvt.FileDownloader;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
using Tvsu.Nls;
using Tvsu.UpdateHistory;
using Tvt.Util.Enum;
using Modern = Evritra.Modern;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Fills Status, CriticalUpdateNumber (a decimal string) and UpdateInfo. RetrievalMethod
        /// chooses the source: exactly "ForceRefresh" runs a remote check, and any other value,
        /// null included, reads the statuses already stored by the SDK.
        /// </summary>
        public async Task<CriticalUpdateNumberResponse> GetCriticalUpdateNumber(CriticalUpdateRequest requestXml)
        {
            CriticalUpdateNumberResponse response = new Modern.Contracts.SystemOptimization.SystemUpdate.CriticalUpdateNumberResponse();
            LogUtil.Logger.Info(String.Format("GetCriticalUpdateNumber.\r\n"));
            try
            {
                // A null request returns the new response with no Status set, not a Failure
                // status.
                if (requestXml == null)
                {
                    return response;
                }
                // Reads the engine database singleton only for the side effect of its getter; the
                // value is discarded on purpose.
                _ = Tvsu.Engine.DataBase.Instance;
                SuSdk sdk = SuSdk.Instance;
                // Language in the request only acts as a switch here; the plugin language actually
                // applied comes from GetCurrentUserLanguage, not from the request's value.
                if (requestXml.Language != null)
                {
                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                }
                var criticalUpdateInfoList = new List<UpdateInformation>();
                bool isForceRefresh = false;
                // The comparison is exact and case-sensitive, so "forcerefresh" falls through to
                // the cached branch.
                if (requestXml.RetrievalMethod != null && requestXml.RetrievalMethod == "ForceRefresh")
                {
                    isForceRefresh = true;
                }
                int countOfCriticalUpdatesPickList = 0;
                if (isForceRefresh)
                {
                    LogUtil.Logger.Info(String.Format("GetCriticalUpdateNumber,check for update.\r\n"));
                    // Tags the launch as user-triggered for metrics before the remote check runs.
                    Tvsu.Util.MetricEventFactory.Constants.Trigger tigger = Tvsu.Util.MetricEventFactory.Constants.Trigger.USER;
                    Tvsu.Util.MetricEventFactory.LaunchMode = tigger.ToString();
                    Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationRequest updateInformationRequestXml = new Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationRequest();
                    // The remote check always asks for English, whatever Language the caller sent.
                    updateInformationRequestXml.Language = "en";
                    UpdateInformationResponse updatesRspXml = await SystemUpdate_GetAvailableUpdates(updateInformationRequestXml, null, ExecuteType.Remote, true, true, null);
                    sdk.GetUpdatesByStatus(UpdateStatus.INSTALL_SUCCESSFUL);
                    // When the remote check returns no updates, Status, CriticalUpdateNumber and
                    // UpdateInfo are all left unset, so the caller gets a response without a
                    // status.
                    if (updatesRspXml.UpdateInfo != null && updatesRspXml.UpdateInfo.Length > 0)
                    {
                        List<UpdateInformation> temp = updatesRspXml.UpdateInfo.ToList();
                        LogUtil.Logger.Info(String.Format("GetCriticalUpdateNumber.cheachge\r"));
                        // Severity arrives as a string in the contract type, so it is matched
                        // against the enum's name and must be spelled exactly the same.
                        IEnumerable<UpdateInformation> updateCritical = temp.ToList().Where(e => e.PackageSeverity == SeverityType.CRITICAL.ToString());
                        if (updateCritical != null && updateCritical.Count() > 0)
                        {
                            foreach (var item in updateCritical)
                            {
                                // A critical update is kept unless one of its co-requisites, found
                                // in the same result set, is not critical; co-requisites missing
                                // from the result set do not block it. Example: A lists "B,C", B
                                // is critical and C is not returned, so A is counted; if B were
                                // not critical, A would be dropped.
                                bool isAllReqCoreqeDependency = true;
                                if (!string.IsNullOrEmpty(item.CoreqPackageID) && item.CoreqPackageID != "")
                                {
                                    // IDs are split on commas without trimming, so a list written
                                    // as "B, C" would look up " C" and not find it.
                                    string[] coreqPIDArray = item.CoreqPackageID.Split(',');
                                    for (int i = 0; i < coreqPIDArray.Length; i++)
                                    {
                                        string CoreqPID = coreqPIDArray[i];
                                        UpdateInformation updateCoreq = updatesRspXml.UpdateInfo.FirstOrDefault(e => e.PackageID == CoreqPID);
                                        if (updateCoreq != null)
                                        {
                                            if (updateCoreq.PackageSeverity != SeverityType.CRITICAL.ToString())
                                            {
                                                isAllReqCoreqeDependency = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (isAllReqCoreqeDependency == true)
                                {
                                    countOfCriticalUpdatesPickList++;
                                    criticalUpdateInfoList.Add(item);
                                }
                            }

                        }
                        // The count always equals the length of UpdateInfo, because both grow
                        // together in the loop above.
                        response.Status = Result.Success.ToString();
                        response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();
                        response.UpdateInfo = criticalUpdateInfoList.ToArray();
                    }
                }
                else
                {
                    LogUtil.Logger.Info(String.Format("GetCriticalUpdateNumber,UseCachedValue.\r\n{0}", DateTime.Now));
                    // CANDIDATE updates are read only to tell whether a check has ever produced
                    // results; only PICK_LIST updates are counted.
                    Update[] updatesForDisplay = sdk.GetUpdatesByStatus(UpdateStatus.CANDIDATE);
                    Update[] updatesForInstall = sdk.GetUpdatesByStatus(UpdateStatus.PICK_LIST);
                    Tvsu.Coreq.CoreqProcessor cp = new Tvsu.Coreq.CoreqProcessor();
                    Update[] allUpdatesList = sdk.GetUpdatesByStatus(UpdateStatus.INSTALL_SUCCESSFUL);
                    // The pick list is replaced by the result of the co-requisite processor's
                    // DependPackageCheck before any severity filtering.
                    updatesForInstall = cp.DependPackageCheck(updatesForInstall);
                    // With nothing in either list, the reply is "NeverChecked" with a count of "0"
                    // and no UpdateInfo. This happens even if some updates are already installed.
                    if (updatesForDisplay.Length == 0 && updatesForInstall.Length == 0)
                    {
                        response.Status = "NeverChecked";
                        response.CriticalUpdateNumber = "0";
                        return response;
                    }
                    // Here severity is compared as an enum. A package without Severity throws, and
                    // the catch below turns that into a Failure response.
                    var updateCritical = updatesForInstall.Where(e => e.Package.Severity.Type == SeverityType.CRITICAL);
                    if (updateCritical != null && updateCritical.Count() > 0)
                    {
                        foreach (var criticalUpdate in updateCritical)
                        {
                            // A critical update whose package ID already appears among the
                            // successfully installed updates is not counted.
                            var matchUpdate = allUpdatesList.ToList().FirstOrDefault(e => e.Package.Id == criticalUpdate.Package.Id);
                            if (matchUpdate == null)
                            {
                                Boolean isAllReqCoreqeDependency = true;
                                // A co-requisite blocks only when it is both not installed and not
                                // critical. Example: X needs Y (installed, not critical) and Z
                                // (not installed, critical), so X counts; adding W (not installed,
                                // not critical) drops X.
                                if (criticalUpdate.Detector != null && criticalUpdate.Detector.CoreqUpdates != null && criticalUpdate.Detector.CoreqUpdates.Count() > 0)
                                {
                                    foreach (var reqCorreq in criticalUpdate.Detector.CoreqUpdates)
                                    {
                                        var matchCoreq = allUpdatesList.ToList().FirstOrDefault(e => e.Package.Id == reqCorreq.Package.Id);
                                        if ((matchCoreq == null) && (reqCorreq.Package.Severity.Type != SeverityType.CRITICAL))
                                        {
                                            isAllReqCoreqeDependency = false;
                                            break;
                                        }
                                    }
                                }
                                if (matchUpdate == null)
                                {
                                    if (isAllReqCoreqeDependency)
                                    {
                                        countOfCriticalUpdatesPickList++;
                                        UpdateInformation ui = new UpdateInformation();
                                        // Converts the SDK update into the contract shape,
                                        // including its comma-joined co-requisite IDs.
                                        ui = setCriticalUpdateInfo(criticalUpdate);
                                        criticalUpdateInfoList.Add(ui);
                                    }
                                }
                            }
                        }
                    }
                    response.Status = Result.Success.ToString();
                    response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();
                    response.UpdateInfo = criticalUpdateInfoList.ToArray();
                }
            }
            catch (Exception e)
            {
                // Count and list are assigned only at the end of each branch, so a failure leaves
                // just Status set, to Failure.
                LogUtil.Logger.Info(String.Format("Exception while handling Get-CriticalUpdateNumber contract request.\r\n{0}\r\n exception info:{1}", requestXml, e.ToString()));
                response.Status = Result.Failure.ToString();
                return response;
            }
            return response;
        }



        /// <summary>
        /// Maps an SDK Update onto the contract UpdateInformation. Co-requisite IDs are joined with
        /// commas and the trailing comma is cut: IDs P1 and P2 give "P1,P2," and then "P1,P2". An
        /// empty co-requisite array gives "".
        /// </summary>
        private UpdateInformation setCriticalUpdateInfo(Update updt)
        {
            UpdateInformation criticalUpdate = new UpdateInformation();
            criticalUpdate.PackageID = updt.Id;
            criticalUpdate.CoreqPackageID = "";
            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
            {
                string temp = string.Empty;
                for (int i = 0; i < updt.Detector.CoreqUpdates.Length; i++)
                {
                    temp = temp + updt.Detector.CoreqUpdates[i].Id + ",";
                }
                if (temp.Length > 0) { temp = temp.Substring(0, temp.Length - 1); }
                criticalUpdate.CoreqPackageID = temp;
            }
            criticalUpdate.PackageName = updt.Package.Name;
            criticalUpdate.PackageDesc = updt.Title;
            criticalUpdate.PackageVersion = updt.Package.Version;
            criticalUpdate.CurrentInstalledVersion = updt.Package.InstalledVersion;
            DateTime releaseDate = updt.Package.ReleaseDate.Date;
            // Builds the release date by hand instead of using a culture format: the year is
            // unpadded and month and day are padded to two digits, so month 3 and day 5 become
            // "03" and "05".
            criticalUpdate.PackageReleaseDate = releaseDate.Year.ToString() + "-" + releaseDate.Month.ToString("00") + "-" + releaseDate.Day.ToString("00");
            criticalUpdate.PackageVendor = updt.Package.Vendor.VendorValue;
            // PackageType, Severity and Reboot are optional and their fields stay null when
            // absent; Vendor is dereferenced without such a check.
            if (updt.Package.PackageType != null)
                criticalUpdate.PackageType = updt.Package.PackageType.Type.ToString();
            if (updt.Package.Severity != null)
                criticalUpdate.PackageSeverity = updt.Package.Severity.Type.ToString();
            if (updt.Package.Reboot != null)
                criticalUpdate.PackageRebootType = updt.Package.Reboot.Type.ToString();
            criticalUpdate.PackageSize = updt.DownloadSize.ToString();
            criticalUpdate.DiskSpaceRequired = updt.DiskSpaceNeeded.ToString();
            criticalUpdate.PackageTips = updt.Summary;
            // Only the first readme entry is used. Indexing position 0 needs at least one entry
            // that is a FileToDownloadBean, otherwise the exception reaches the caller's catch.
            FileToDownloadBean updtReadMeFileInfoBean = (FileToDownloadBean)updt.GetReadmeFiles()[0];
            criticalUpdate.ReadmeUrl = updtReadMeFileInfoBean.ServerPath;
            return criticalUpdate;
        }


        /// <summary>
        /// Always reports the same two parameters, ProxyRequired and UNCCredentialRequired, both
        /// "false"; nothing is read from configuration.
        /// </summary>
        public UpdateParameters GetUpdateParameters()
        {
            UpdateParameters parametersResponseXml = new Modern.Contracts.SystemOptimization.SystemUpdate.UpdateParameters();
            try
            {
                UpdateParameterItem[] parameterItemArray = new[] {
                    new UpdateParameterItem
                    {
                        name = "ProxyRequired",
                        value = "false"
                    },
                    new UpdateParameterItem
                    {
                        name = "UNCCredentialRequired",
                        value = "false"
                    }

                };

                parametersResponseXml.ParameterList = parameterItemArray;

            }
            catch (Exception e)
            {
                LogUtil.Logger.Info(String.Format("Exception while handling Get-UpdateParameters contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
            }
            return parametersResponseXml;
        }

        /// <summary>
        /// Sorts the array in place by InstallDate, oldest first, with a nested exchange loop
        /// (O(n²), not stable). Null or single-entry arrays are left as they are. Example: dates
        /// [30,10,20] become [10,30,20] after i=0 and [10,20,30] after i=1.
        /// </summary>
        private void SortUpdatelistByDetail(ref DetailedUpdateHistory[] updatelist)
        {
            if (updatelist == null)
                return;
            if (updatelist.Length < 2)
                return;
            DetailedUpdateHistory temp = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int t = i + 1; t < updatelist.Length; t++)
                {
                    if (updatelist[i].InstallDate > updatelist[t].InstallDate)
                    {
                        temp = updatelist[t];
                        updatelist[t] = updatelist[i];
                        updatelist[i] = temp;
                    }
                }
            }
        }
        /// <summary>
        /// The same in-place ascending exchange sort as above, for the SDK Update records used by
        /// GetUpdateHistory.
        /// </summary>
        private void SortUpdatelist(ref Update[] updatelist)
        {
            if (updatelist == null)
                return;
            if (updatelist.Length < 2)
                return;
            Update temp = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int t = i + 1; t < updatelist.Length; t++)
                {
                    if (updatelist[i].InstallDate > updatelist[t].InstallDate)
                    {
                        temp = updatelist[t];
                        updatelist[t] = updatelist[i];
                        updatelist[i] = temp;
                    }
                }
            }
        }
        /// <summary>
        /// Turns an update status into the display text used in history. INSTALL_FAILED and
        /// CU_FAILED both map to "Failed"; any other status is logged and reported as "Unknown".
        /// </summary>
        private static string ParseStatus(UpdateStatus status)
        {
            string strstatus = "Unknown";
            switch (status)
            {
                case UpdateStatus.INSTALL_SUCCESSFUL:
                    strstatus = "Installed";
                    break;
                case UpdateStatus.CANCELED:
                    strstatus = "Canceled";
                    break;
                case UpdateStatus.INSTALL_FAILED:
                case UpdateStatus.CU_FAILED:
                    strstatus = "Failed";
                    break;
                default:
                    LogUtil.Logger.Info(String.Format("error update status:{0}", status));
                    break;
            }
            return strstatus;
        }

        /// <summary>
        /// Builds history from UpdateHistoryRecorder rather than from SDK statuses. Status, size
        /// and dates come from the recorder already in string form, and two extra attributes are
        /// added: Crc and RollbackSupported.
        /// </summary>
        public UpdateHistory GetUpdateRecord()
        {
            UpdateHistory updateRecondXml = new Modern.Contracts.SystemOptimization.SystemUpdate.UpdateHistory();
            var updateHistoryItemList = new List<UpdateHistoryItem>();
            try
            {
                bool isDismErrorCodeSupported = false;
                // Stores the current version on EnvironmentManager before
                // IsShowRealResultSupported is read from the same manager.
                Tvsu.Environment.EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isDismErrorCodeSupported);
                // When that support flag is false, pending history is written first, so the
                // GetUpdateHistory read below sees whatever that call records.
                if (!Tvsu.Environment.EnvironmentManager.Instance.IsShowRealResultSupported)
                    Tvsu.Engine.UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();

                
                LogUtil.Logger.Info("Get editable Update Record list...");
                DetailedUpdateHistory[] infos = UpdateHistoryRecorder.Instance.GetUpdateHistory();
                if (infos != null)
                {
                    SortUpdatelistByDetail(ref infos);
                    foreach (DetailedUpdateHistory info in infos)
                    {
                        // InstallDate is taken as ticks. Format "s" gives yyyy-MM-ddTHH:mm:ss
                        // without a zone, and no conversion is applied, so the value is reported
                        // as UTC only if the stored ticks already are.
                        DateTime dt = new DateTime(info.InstallDate);
                        string strUploadDate = dt.ToString("s");
                        UpdateHistoryItem uphi = new UpdateHistoryItem
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>
                        {
                            new UpdateAttributeItem
                            {
                                // The attribute order matters: the logging loop below reads
                                // positions 0, 2 and 5 (PackageID, PackageDesc and Status).
                                name = "PackageID",
                                value = info.Id
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageName",
                                value = info.PackageName
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageDesc",
                                value = info.PackageDesc
                            },
                            new UpdateAttributeItem
                            {
                                name = "Version",
                                value = info.Version
                            },
                            new UpdateAttributeItem
                            {
                                name = "UTCInstallDate",
                                value = strUploadDate
                            },
                            new UpdateAttributeItem
                            {
                                name = "Status",
                                value = info.Status
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageSize",
                                value = info.PackageSize
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageReleaseDate",
                                value = info.PackageReleaseDate
                            },
                            new UpdateAttributeItem
                            {
                                name = "RebootType",
                                value = info.RebootType
                            },
                            new UpdateAttributeItem
                            {
                                name = "Crc",
                                value = info.Crc
                            },
                            new UpdateAttributeItem
                            {
                                name = "RollbackSupported",
                                value = (!string.IsNullOrEmpty(info.HardwareId)).ToString()
                            }
                        }
                        };

                        updateHistoryItemList.Add(uphi);
                    }
                    foreach (UpdateHistoryItem item in updateHistoryItemList)
                    {
                        // Logs only the ID, description and status of each item, picked by their
                        // list positions.
                        LogUtil.Logger.Info("Update history item:\n "
                            + item?.UpdateAttributeItemList[0]?.value
                            + " \n "
                            + item?.UpdateAttributeItemList[2]?.value
                            + " \n "
                            + item?.UpdateAttributeItemList[5]?.value);
                    }
                    
                }


                // When the recorder returns null, the history list is an empty array, not null.
                updateRecondXml.UpdateHistoryList = updateHistoryItemList.ToArray();

            }
            catch (Exception e)
            {
                LogUtil.Logger.Info(String.Format("Exception while handling Get-UpdateHistory contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
            }
            return updateRecondXml;
        }

        #region
        /// <summary>
        /// These setters write static fields, so the flags are shared by every agent instance in
        /// the process.
        /// </summary>
        public static void SetDelayedRestartRunning(bool delayedRestartRunning)
        {
            _isDelayedRestartRunning = delayedRestartRunning;
        }

        public static void SetRebootNeeded(bool rebootNeeded)
        {
            _isRebootNeeded = rebootNeeded;
        }
        #endregion
        
        /// <summary>
        /// Merges the four finished-state lists (installed, failed, co-requisite failed, canceled)
        /// from the SDK, sorts them by install date and flattens each update into nine named
        /// attributes. Each of those four statuses has its own text in ParseStatus.
        /// </summary>
        public UpdateHistory GetUpdateHistory()
        {
            UpdateHistory updateRecondXml = new Modern.Contracts.SystemOptimization.SystemUpdate.UpdateHistory();
            var updateHistoryItemList = new List<UpdateHistoryItem>();
            try
            {
                LogUtil.Logger.Info("Get UpDateHistory list...");
                SuSdk sdk = SuSdk.Instance;
                // JoinLists is applied pairwise, and the two pairs are then joined, producing one
                // array for the null check and sort below.
                Update[] allUpdateList = Tvsu.Util.Tools.JoinLists(
                    Tvsu.Util.Tools.JoinLists(sdk.GetUpdatesByStatus(UpdateStatus.INSTALL_SUCCESSFUL), sdk.GetUpdatesByStatus(UpdateStatus.INSTALL_FAILED)),
                    Tvsu.Util.Tools.JoinLists(sdk.GetUpdatesByStatus(UpdateStatus.CU_FAILED), sdk.GetUpdatesByStatus(UpdateStatus.CANCELED)));

                if (allUpdateList != null)
                {
                    // The list is logged before and after sorting, so ordering problems can be
                    // traced in the log.
                    LogUtil.Logger.Info(String.Format("Before sort update list:\r\nlength: {0}\r\n{1}", allUpdateList.Length, GetUpdateListAsString(allUpdateList)));
                    SortUpdatelist(ref allUpdateList);
                    LogUtil.Logger.Info(String.Format("After sort update list:\r\nlength: {0}\r\n{1}", allUpdateList.Length, GetUpdateListAsString(allUpdateList)));
                    foreach (Update item in allUpdateList)
                    {
                        // Same tick-to-"s" conversion as GetUpdateRecord; the UTC label depends on
                        // how InstallDate was stored.
                        DateTime utcDate = new DateTime(item.InstallDate);
                        string strUploadDate = utcDate.ToString("s");
                        DateTime utcReleaseDate = item.Package.ReleaseDate.Date;
                        // Same hand-built year-month-day format as setCriticalUpdateInfo, so both
                        // views show release dates alike.
                        string strReleaseDate = utcReleaseDate.Year.ToString() + "-" + utcReleaseDate.Month.ToString("00") + "-" + utcReleaseDate.Day.ToString("00");
                        UpdateHistoryItem uphi = new UpdateHistoryItem
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>
                        {
                            new UpdateAttributeItem
                            {
                                name = "PackageID",
                                value = item.Id
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageName",
                                value = item.Package.Name
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageDesc",
                                value = item.Title
                            },
                            new UpdateAttributeItem
                            {
                                name = "Version",
                                value = item.Package.Version
                            },
                            new UpdateAttributeItem
                            {
                                name = "UTCInstallDate",
                                value = strUploadDate
                            },
                            new UpdateAttributeItem
                            {
                                name = "Status",
                                value = ParseStatus(item.Status)
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageSize",
                                value = item.DownloadSize.ToString()
                            },
                            new UpdateAttributeItem
                            {
                                name = "PackageReleaseDate",
                                value = strReleaseDate
                            },
                            new UpdateAttributeItem
                            {
                                name = "RebootType",
                                value = item.Package.Reboot?.Type.ToString()
                            }
                        }
                        };
                        updateHistoryItemList.Add(uphi);
                    }
                }

                updateRecondXml.UpdateHistoryList = updateHistoryItemList.ToArray();

            }
            catch (Exception e)
            {
                LogUtil.Logger.Info(String.Format("Exception while handling Get-UpdateHistory contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
            }
            return updateRecondXml;
        }


        /// <summary>
        /// Reports three named times: most recent scan, last install and next scheduled scan. Each
        /// starts as an empty string, so a value that cannot be found is sent as "".
        /// </summary>
        public MostRecentUpdateInfo GetMostRecentUpdateInfo()
        {
            MostRecentUpdateInfo mostRecentUpdateInfoXml = new Modern.Contracts.SystemOptimization.SystemUpdate.MostRecentUpdateInfo();
            try
            {
                LogUtil.Logger.Info("Get MostRecentUpdateInfo list...");

                string strLastScanTime = string.Empty;
                string strLastUpdateInstallTime = string.Empty;
                string strNextScheduleTime = string.Empty;
                //MostRecentScan Time
                strLastScanTime = DateTime.FromBinary(PluginDataBase.Instance.GetCheckUpdateHistoys()).ToString("s");
                //LastUpdateInstallTime
                strLastUpdateInstallTime = UpdateHistoryRecorder.Instance.GetLastInstalledTime();
                //Schedule task
                try
                {
                    IRegisteredTaskCollection Tasklist = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (Tasklist != null)
                    {
                        // Task Scheduler COM collections are 1-based, so the loop runs from 1 to
                        // Count inclusive.
                        for (int tasknumber = 1; tasknumber <= Tasklist.Count; tasknumber++)
                        {
                            IRegisteredTask task = Tasklist[tasknumber];
                            // The name match is exact and case-sensitive, and the first matching
                            // task supplies the next run time.
                            if (task.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                strNextScheduleTime = task.NextRunTime.ToString("s");
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info(String.Format("Exception while handling GetMostRecentUpdateInfo file path contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
                }

                MostRecentUpdateItem[] mostRecentArray = new[] {
                    new MostRecentUpdateItem
                    {
                        name = "MostRecentScan",
                        value = strLastScanTime
                    },
                    new MostRecentUpdateItem
                    {
                        name = "UpdatesLastInstalled",
                        value = strLastUpdateInstallTime
                    },
                    new MostRecentUpdateItem
                    {
                        name = "NextScheduledScan",
                        value = strNextScheduleTime
                    }

                };
                mostRecentUpdateInfoXml.MostRecentUpdateList = mostRecentArray;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info(String.Format("Exception while handling GetMostRecentUpdateInfo contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
            }
            return mostRecentUpdateInfoXml;
        }

        /// <summary>
        /// Returns the ignored-updates list saved as XML at _IgnoredUpdatesXmlPath. A missing file,
        /// or any read or parse error, gives an empty response, and only the exception message is
        /// logged.
        /// </summary>
        internal IgnoredUpdateResponse GetIgnoredUpdates()
        {
            IgnoredUpdateResponse response = new Modern.SystemOptimizationTypes.Contracts.SystemUpdate.IgnoredUpdateResponse();
            try
            {
                if (File.Exists(_IgnoredUpdatesXmlPath))
                {
                    using (Stream stream = File.OpenRead(_IgnoredUpdatesXmlPath))
                    {
                        // The stream is loaded into an XDocument and turned back into a string
                        // because Serializer.Deserialize takes text. Malformed XML throws here and
                        // goes to the catch.
                        response = Serializer.Deserialize<IgnoredUpdateResponse>(XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    response = new IgnoredUpdateResponse();
                }
            }
            catch (Exception e)
            {
                response = new IgnoredUpdateResponse();
                LogUtil.Logger.Warn("Exception in GetIgnoredUpdates. e:" + e.Message);
            }
            return response;
        }
        

        /// <summary>
        /// Contains no await, so it completes synchronously.
        /// </summary>
        public async Task<FreeDiskSpaceResponse> GetFreeDiskSpace(Action<Response> intermediateResponseFunction)
        {
            FreeDiskSpaceResponse response = new Modern.Contracts.SystemOptimization.SystemUpdate.FreeDiskSpaceResponse();
            try
            {
                // Keeps the first two characters of the common application data folder path, the
                // drive letter and colon (for example "C:" from "C:\ProgramData"), and asks for
                // free space on that drive. If this fails, AvaliableSizeInBytes stays unset.
                ulong freeSpaceOfSystemUpdate = DiskUtilities.AvailableDiskSpaceByAPI(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Substring(0, 2));
                response.AvaliableSizeInBytes = freeSpaceOfSystemUpdate.ToString();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception in GetFreeDiskSpace. e:" + e.Message);
            }
            return response;
        }
    }
}
