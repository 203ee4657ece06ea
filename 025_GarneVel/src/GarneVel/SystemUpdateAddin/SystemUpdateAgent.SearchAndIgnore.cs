/*
 * Keeps the user's ignored-update and ignored-driver lists, carries out restart and shutdown
 * requests, and runs an update search whose engine results are filtered and mapped into a
 * response. Ignored updates are merged into the list from GetIgnoredUpdates and written as XML to
 * _IgnoredUpdatesXmlPath. Ignored drivers go into _IgnoredDriverStore, which the search reads back
 * through IgnoredDriverExclusionRule to drop matching updates. The search sets
 * IsCheckingOrInstalling for its run, optionally saves the plugin database, and sends a
 * check-for-updates metric on success, failure and exception. Response status strings are the
 * numeric values of ResultStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common.tvt_util;
using Evritra.VantageService.Utilities;
using GarneVel.SystemUpdateAddin.DriverUpdateFilters;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Nls;
using Tvsu.Util;
using Tvt.Mapping;
using static Tvsu.Util.MetricEventFactory;
using FileDownloader = Tvt.FileDownloader;
using ExecuteType = Tvt.Util.Enum.ExecuteType;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;


namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Applies the request on top of the stored list and returns the merged list. Only the
        /// exact, case-sensitive strings "true" and "false" act, so "True" or an empty IsIgnored
        /// changes nothing.
        /// </summary>
        internal IgnoredUpdateResponse SetIgnoredUpdates(SetIgnoredUpdateRequest request)
        {
            var response = new IgnoredUpdateResponse();
            // Starts from the saved list, so packages not named in the request keep their current
            // state.
            response = GetIgnoredUpdates();
            foreach (var update in request.IgnoredUpdates)
            {
                // Entries apply in request order. Example: stored [A] with request (A,"true"),
                // (B,"true"), (A,"false"): the first entry finds A and adds nothing, the second
                // adds B, the third removes A, leaving [B].
                if (!response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && update.IsIgnored == "true")
                {
                    response.IgnoredUpdates.Add(update);
                }
                if (response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && update.IsIgnored == "false")
                {
                    // SingleOrDefault throws InvalidOperationException if the list holds the same
                    // name twice. There is no catch here, so that exception reaches the caller.
                    response.IgnoredUpdates.Remove(response.IgnoredUpdates.SingleOrDefault(x => x.PackageName == update.PackageName));
                }
            }
            // The whole merged list is serialized and overwrites the file. A null serialization
            // becomes an empty string, which XDocument.Parse rejects with an XmlException before
            // anything is saved.
            XDocument xmlDoc = XDocument.Parse(Tvt.Util.Serializer.Serialize(response) ?? string.Empty);
            xmlDoc.Save(_IgnoredUpdatesXmlPath);
            return response;
        }

        /// <summary>
        /// Same store that SetIgnoredDriver appends to and that the search's
        /// IgnoredDriverExclusionRule reads.
        /// </summary>
        internal List<IgnoredDriverRequest> GetIgnoredDriver()
        {
            return _IgnoredDriverStore.Get();
        }

        /// <summary>
        /// Appends one entry per call and writes the whole list back. Existing entries are not
        /// checked, so repeating a request stores it again. Failures come back as Status and
        /// ErrorInfo rather than as exceptions.
        /// </summary>
        internal IgnoredDriverResponse SetIgnoredDriver(IgnoredDriverRequest request)
        {
            var response = new IgnoredDriverResponse();
            try
            {
                // A null request, a null list and an empty list all give INVALID_XML_INPUT.
                // Version is checked only after the ID list passes.
                if (request == null || request.PnpIds == null || request.PnpIds.Count == 0)
                {
                    response.Status = (int)ResultStatus.INVALID_XML_INPUT;
                    response.ErrorInfo = "Invalid request: PnP IDs list is empty or null";
                    LogUtil.Logger.Error(response.ErrorInfo);
                    return response;
                }
                if (string.IsNullOrEmpty(request.Version))
                {
                    response.Status = (int)ResultStatus.INVALID_XML_INPUT;
                    response.ErrorInfo = "Invalid request: Version is empty or null";
                    LogUtil.Logger.Error(response.ErrorInfo);
                    return response;
                }
                var currentIgnoredDrivers = _IgnoredDriverStore.Get();
                // The stored entry always gets an empty PackageID, whatever the request carried.
                // The log line below still prints the request's PackageID.
                currentIgnoredDrivers.Add(new IgnoredDriverRequest
                {
                    PackageID = String.Empty,
                    PnpIds = new List<string>(request.PnpIds),
                    Version = request.Version
                });
                _IgnoredDriverStore.Set(currentIgnoredDrivers);
                LogUtil.Logger.Info(string.Format("Ignored drivers settings saved successfully. PackageID: {0}, PnP IDs count: {1}, Version: {2}",
                    request.PackageID, request.PnpIds.Count, request.Version));
                response.Status = (int)ResultStatus.SUCCESS;
                response.ErrorInfo = string.Empty;
            }
            catch (Exception ex)
            {
                // Any exception from reading or writing the store ends here as UNKNOWN, with the
                // exception text in ErrorInfo.
                LogUtil.Logger.Error("Exception in SetIgnoredDriver: " + ex.Message);
                response.Status = (int)ResultStatus.UNKNOWN;
                response.ErrorInfo = "Unknown exception occurred: " + ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Method is lower-cased before comparing, so "Restart" or "SHUTDOWN" also work. A null
        /// request, a null Method or any other word leaves Status unset.
        /// </summary>
        public ExitWindowsResponse DoExitWindows(ExitWindowsRequest requestXml)
        {
            var response = new ExitWindowsResponse();
            try
            {
                if (requestXml != null && requestXml.Method != null)
                {
                    if (requestXml.Method.ToLower() == "restart")
                    {
                        Tvsu.Util.ExitWindows.RestartSystem();
                        // Success is recorded only after the restart call returns without
                        // throwing.
                        response.Status = SystemUpdateAgent.Result.Success.ToString();
                    }
                    else if (requestXml.Method.ToLower() == "shutdown")
                    {
                        Tvsu.Util.ExitWindows.ShutdownSystem();
                        response.Status = SystemUpdateAgent.Result.Success.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged at Info level together with the request object.
                response.Status = SystemUpdateAgent.Result.Failure.ToString();
                LogUtil.Logger.Info(string.Format("Exception while handling Do-ExitWindows contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex));
            }
            return response;
        }

        /// <summary>
        /// Reads the user's sLanguage value from the registry, looks it up in the mapping's
        /// Languages, and returns that entry's LPS. If the registry container cannot be loaded,
        /// "en" is looked up instead.
        /// </summary>
        private string GetCurrentUserLanguage()
        {
            var assembly = Assembly.GetExecutingAssembly();
            MappingParser mapping = null;
            mapping = new MappingParser(EnvironmentManager.MappingInterfacePath);

            string languageRegkey = "en";
            ContextRegistry systemRegistry = new SystemContextRegistrySystem();
            RegistryContainer ric = systemRegistry.LoadContainer(@"HKEY_CURRENT_USER" + "\\" + @"Control Panel\International");
            if (ric != null)
            {
                languageRegkey = ric.GetValue("sLanguage").GetValueAsString();
            }

            Language language;
            try
            {
                // Example: sLanguage "IND" while the current app name differs from
                // CURRENT_UAP_NAME returns the ENU entry's LPS directly. When the names match,
                // "IND" is looked up like any other code.
                if (languageRegkey == "IND" && (UpateTaskListDataBase.Instance.CurrentAppName != CURRENT_UAP_NAME))
                {
                    language = mapping.Languages["ENU"];
                    return language.LPS;
                }
                else
                {
                    // Any exception from this lookup falls through to the ENU entry below. The ENU
                    // lookup in the catch has no guard of its own.
                    language = mapping.Languages[languageRegkey];
                    languageRegkey = language.LPS;
                }
            }
            catch
            {
                language = mapping.Languages["ENU"];
                languageRegkey = language.LPS;
            }

            return languageRegkey;
        }

        /// <summary>
        /// Runs the engine search, drops excluded updates, maps the rest into UpdateInformation,
        /// and reports metrics. A null requestXml skips the search entirely and returns a response
        /// with no status. A SUCCESS result with a null or empty update list also leaves Status
        /// unset and sends no metric.
        /// </summary>
        public async Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml,
            Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, ExecuteType executeType = ExecuteType.SCAN | ExecuteType.DOWNLOAD, bool isCmdNeedFilter = true, bool saveToDisk = true, AutoUpdateRequest autoUpdateRequest = null)
        {
            // The global keeps the caller's executeType. The dock check below changes only the
            // local value passed to the search.
            Tvt.Util.EnvironmentUtilities.ExecuteType = executeType;
            UpdateInformationResponse response = new UpdateInformationResponse();
            // Cleared at the end of the method. The dock check before the try is not covered by
            // the catch, so an exception there leaves the method before the flag is cleared.
            IsCheckingOrInstalling = true;

            List<UpdateInformation> updateInformationList = null;
            bool hasOEMKey = false;
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref hasOEMKey);
            var taskDurationTimer = new Stopwatch();

            // Check if the system is a supported dock, if not, then select default update options.
            if (executeType == ExecuteType.SCAN)
            {
                var machineTypeInfo = GetDockInfo(string.Empty);

                var supportedDevices = USBDevInfo.GetLocalListSupportedDocks();

                bool isSupportedDockSystem = supportedDevices.Any(supported => (bool)(supported.machine_type == machineTypeInfo.MachineType));

                // Only a plain SCAN request is adjusted. On a machine whose type is in the
                // supported dock list, the search stays SCAN. Otherwise it becomes SCAN|DOWNLOAD.
                // Any other executeType, including the default, is passed through unchanged.
                executeType = isSupportedDockSystem ? ExecuteType.SCAN : ExecuteType.SCAN | ExecuteType.DOWNLOAD;
            }

            try
            {
                if (requestXml != null)
                {
                    // The requested language itself is not used. Its presence only triggers
                    // reading the user's language from the registry.
                    if (requestXml.Language != null)
                    {
                        NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    }

                    if (intermediateResponseFunction != null)
                    {
                        // When no callback is given, the field keeps whatever delegate it held
                        // before.
                        _getavailableupdatesdelegate = new getAvailableUpdatesDelegate(intermediateResponseFunction);
                    }

                    EgatherManager.InvalidateEgather();

                    // Two lookups, id to update and update to id, are filled together and handed
                    // to SavePluginDatabase.
                    Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                    Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                    // Ready to start update check
                    taskDurationTimer.Start();
                    // The stopwatch covers only the search. Its elapsed seconds go into whichever
                    // metric call follows.
                    ResultStatus result = await PluginController.Instance.SearchUpdates(new pluginsearchprogressDelegate(SystemUpdate_GetAvailableUpdateCallBack), executeType, isCmdNeedFilter,autoUpdateRequest);
                    taskDurationTimer.Stop();

                    if (ResultStatus.SUCCESS == result)
                    {
                        var updateList = PluginController.Instance.UpdateDetails()?.ToList();
                        if (updateList != null && updateList.Count() > 0)
                        {
                            updateInformationList = new List<UpdateInformation>();

                            // An update matching either rule is logged and skipped. It is left out
                            // of the response, the saved database and IgnoredUpdates, but it still
                            // appears in the metric descriptions built later.
                            var updateExclusionFilter = new UpdateExclusionFilter(new IUpdateExclusionRule[]
                            {
                                new HardwareIdExclusionRule(requestXml.HwIds),
                                new IgnoredDriverExclusionRule(_IgnoredDriverStore)
                            });

                            foreach (var update in updateList)
                            {
                                var exclusionResult = updateExclusionFilter.Evaluate(update);
                                if (exclusionResult.IsExcluded)
                                {
                                    LogUtil.Logger.Info(exclusionResult.Reason);
                                    continue;
                                }

                                var updateInfo = new UpdateInformation();
                                updateInfo.PackageID = update.Id;
                                if (update.Detector != null && update.Detector.CoreqUpdates != null)
                                {
                                    string coreqUpdateIds = string.Empty;
                                    // Example: coreqs with ids X and Y build "X,Y," and the
                                    // trailing comma is cut to give "X,Y". An empty array yields
                                    // an empty string. A missing Detector or CoreqUpdates leaves
                                    // CoreqPackageID unset.
                                    for (int i = 0; i < update.Detector.CoreqUpdates.Length; i++)
                                    {
                                        coreqUpdateIds += update.Detector.CoreqUpdates[i].Id + ",";
                                    }
                                    if (coreqUpdateIds.Length > 0)
                                    {
                                        coreqUpdateIds = coreqUpdateIds.Substring(0, coreqUpdateIds.Length - 1);
                                    }
                                    updateInfo.CoreqPackageID = coreqUpdateIds;
                                }
                                updateInfo.PackageName = update.Package.Name;
                                updateInfo.PackageDesc = update.Title;
                                updateInfo.PackageVersion = update.Package.Version;
                                updateInfo.CurrentInstalledVersion = update.Package.InstalledVersion;
                                updateInfo.Crc = update.XMLSHA256;
                                updateInfo.PackageDescPath = update.LocalPath + update.FileName;
                                updateInfo.Category = update.Category;

                                DateTime releaseDate = update.Package.ReleaseDate.Date;
                                // Month and day are padded to two digits, for example month 3
                                // becomes "03". The year is printed as it is.
                                updateInfo.PackageReleaseDate = releaseDate.Year + "-" + releaseDate.Month.ToString("00") + "-" + releaseDate.Day.ToString("00");
                                updateInfo.PackageVendor = update.Package.Vendor.VendorValue;
                                if (update.Package.PackageType != null)
                                {
                                    updateInfo.PackageType = update.Package.PackageType.Type.ToString();
                                }
                                if (update.Package.Severity != null)
                                {
                                    updateInfo.PackageSeverity = update.Package.Severity.Type.ToString();
                                }
                                if (update.Package.Reboot != null)
                                {
                                    updateInfo.PackageRebootType = update.Package.Reboot.Type.ToString();
                                }
                                updateInfo.PackageSize = update.DownloadSize.ToString();
                                updateInfo.DiskSpaceRequired = update.DiskSpaceNeeded.ToString();
                                updateInfo.PackageTips = update.Summary;
                                var readmeFiles = update.GetReadmeFiles();
                                if (readmeFiles.Count > 0)
                                {
                                    var currentFileToDownloadBean = (FileDownloader.FileToDownloadBean)readmeFiles[0];
                                    if (currentFileToDownloadBean != null)
                                    {
                                        // Only the first readme is considered. A URL ending in
                                        // ".html" (case-sensitive) is kept only when the
                                        // environment supports HTML readmes, while other URLs are
                                        // always kept.
                                        if (!currentFileToDownloadBean.ServerPath.EndsWith(".html") || EnvironmentManager.Instance.IsReadmeHtmlSupported)
                                        {
                                            updateInfo.ReadmeUrl = currentFileToDownloadBean.ServerPath;
                                        }
                                    }
                                }

                                var licenseFiles = update.GetLicenseFiles();
                                if (licenseFiles.Count > 0)
                                {
                                    // Only the first license file's server path is reported.
                                    var currentFileToDownloadBean = (FileDownloader.FileToDownloadBean)licenseFiles[0];
                                    if (currentFileToDownloadBean != null)
                                    {
                                        updateInfo.LicenseUrl = currentFileToDownloadBean.ServerPath;
                                    }
                                }

                                updateInformationList.Add(updateInfo);

                                // Add to available list
                                if (!AvailableupdateList.ContainsKey(update.Id))
                                {
                                    AvailableupdateList.Add(update.Id, update);
                                    AvailableupdateListBackup.Add(update, update.Id);
                                }
                            }
                            // Reached when every update was excluded. The database save and the
                            // metric below still run, with a total of 0.
                            if (updateInformationList.Count == 0)
                            {
                                response.Status = Convert.ToUInt32(ResultStatus.NO_UPDATES).ToString();
                                response.UpdateInfo = null;
                            }
                            else
                            {
                                // result is SUCCESS on this branch, so this is SUCCESS's numeric
                                // value.
                                response.Status = Convert.ToUInt32(result).ToString();
                                response.UpdateInfo = updateInformationList.ToArray();
                                // Lists only updates that are both flagged IngoreUpdate and
                                // present in the response. The NO_UPDATES branch leaves
                                // IgnoredUpdates unset.
                                response.IgnoredUpdates = updateList.Where(u => u.IngoreUpdate && updateInformationList.Any(i => i.PackageID == u.Id))
                                    .Select(u => new IgnoredUpdate { PackageName = u.Package.Name, IsIgnored = "true" }).ToList();
                            }

                            // Send metrics for problematic packages
                            SendMetricOfProblematicPackage(updateInformationList.ToArray());

                            // When saveToDisk is false, both the plugin database and the check
                            // history are left untouched.
                            if (saveToDisk)
                            {
                                PluginDataBase.Instance.SavePluginDatabase(AvailableupdateList, AvailableupdateListBackup);
                                PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            }

                            int totalUpdates = updateInformationList.Count;

                            var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                            checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;
                            checkForUpdatesEventTaskParams.IsLoggedIn = EnvironmentManager.IsLIDLoggedIn;
                            checkForUpdatesEventTaskParams.VantageVersion = EnvironmentManager.CurrentUapVersion;

                            var checkForUpdatesEventUpdateDescrptions = new List<CheckForUpdatesEventUpdateDescrption>();
                            // Iterates the unfiltered list, so the descriptions can outnumber
                            // totalUpdates when updates were excluded.
                            foreach (var update in updateList)
                            {
                                var checkForUpdatesEventUpdateDescrption = new CheckForUpdatesEventUpdateDescrption();
                                checkForUpdatesEventUpdateDescrption.UpdateId = update.Id;
                                checkForUpdatesEventUpdateDescrption.UpdateSeverity = update.Severity;

                                checkForUpdatesEventUpdateDescrptions.Add(checkForUpdatesEventUpdateDescrption);
                            }

                            Tvsu.Util.NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, totalUpdates,
                            checkForUpdatesEventTaskParams, taskDurationTimer.Elapsed.TotalSeconds.ToString(),
                            Constants.TaskResult.SUCCESS.ToString(), checkForUpdatesEventUpdateDescrptions);
                        }
                    }
                    else
                    {

                        response.Status = Convert.ToUInt32(result).ToString();
                        // If the engine's message is null, ToLower below throws, and the outer
                        // catch reports UNKNOWN instead.
                        string exceptMsg = PluginController.Instance.ExceptionMessage();

                        // A cancel caused by a refused server connection is reported as
                        // NO_CONNECTION. A cancel for any other reason keeps CANCELLED, which the
                        // end of the method turns into COMPLETED.
                        if ("unable to connect to the remote server" == exceptMsg.ToLower(CultureInfo.InvariantCulture) && ResultStatus.CANCELLED == result)
                        {
                            result = ResultStatus.NO_CONNECTION;
                            response.Status = Convert.ToUInt32(result).ToString();
                        }

                        // Example: result NO_CONNECTION gives the FAILURE text followed by
                        // "-rc=no_connection,reason=" and the engine message.
                        string actionStatus = Constants.TaskResult.FAILURE.ToString() + "-rc=" + result.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exceptMsg;

                        // No updates counts as success for the metric. The check history is saved
                        // here even when saveToDisk is false.
                        if (ResultStatus.NO_UPDATES == result)
                        {
                            PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            actionStatus = Constants.TaskResult.SUCCESS.ToString() + "-rc=" + ResultStatus.NO_UPDATES.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exceptMsg;
                        }

                        var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                        checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;
                        checkForUpdatesEventTaskParams.IsLoggedIn = EnvironmentManager.IsLIDLoggedIn;
                        checkForUpdatesEventTaskParams.VantageVersion = EnvironmentManager.CurrentUapVersion;

                        Tvsu.Util.NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, checkForUpdatesEventTaskParams,
                        taskDurationTimer.Elapsed.TotalSeconds.ToString(), actionStatus, null);

                        LogUtil.Logger.Info(string.Format("Checking for updates result info:{0}", actionStatus));
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = Convert.ToUInt32(ResultStatus.UNKNOWN).ToString();
                // Prefers the engine's own error message and falls back to the exception's message
                // when that is null or empty.
                var exceptMsg = PluginController.Instance.ExceptionMessage();
                if (string.IsNullOrEmpty(exceptMsg))
                {
                    exceptMsg = ex.Message;
                }
               
                string actionStatus = Constants.TaskResult.FAILURE.ToString() + "-rc=" + ResultStatus.UNKNOWN.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exceptMsg;
                var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;
                checkForUpdatesEventTaskParams.IsLoggedIn = EnvironmentManager.IsLIDLoggedIn;
                checkForUpdatesEventTaskParams.VantageVersion = EnvironmentManager.CurrentUapVersion;

                Tvsu.Util.NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, checkForUpdatesEventTaskParams,
                taskDurationTimer.Elapsed.TotalSeconds.ToString(), actionStatus, null);
                
                LogUtil.Logger.Info(string.Format("Exception while handling GetAvailableUpdates contract request.exception info:{0}", ex));
            }

            // Callers never receive CANCELLED or SUCCESS_REBOOT_Required from this method, because
            // both are reported as COMPLETED. NO_CONNECTION was set earlier, so it is unaffected.
            if (response != null && response.Status == Convert.ToUInt32(ResultStatus.CANCELLED).ToString())
            {
                response.Status = Convert.ToUInt32(ResultStatus.COMPLETED).ToString();
            }
            if (response != null && response.Status == Convert.ToUInt32(ResultStatus.SUCCESS_REBOOT_Required).ToString())
            {
                response.Status = Convert.ToUInt32(ResultStatus.COMPLETED).ToString();
            }

            // Reached after every path through the try, including caught exceptions.
            IsCheckingOrInstalling = false;

            return response;
        }
    }
}
