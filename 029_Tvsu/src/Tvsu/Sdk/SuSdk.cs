/*
 * Wraps the update engine in a lazily created singleton that callers use to find, download,
 * install and document updates. The first access to Instance loads the environment, stops if the
 * configuration marks the application disabled, and otherwise opens the update database. Each
 * operation builds a task, stores it in the shared task field, runs it with StartExecution, and
 * converts the task's ArrayList Response into an Update array. Progress, cancel, pause and
 * IsTaskRunning always act on whichever task was stored last. Applicable updates pass through a
 * download-integrity check, duplicate-ID removal and a package type and severity policy before
 * history records are saved; the schedule XML supplies the switches used by auto-update filtering.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Xml.Linq;
using Common;
using Common.TVTHelper;
using Common.tvt_util;
using Common.TVTRegistry;
using IBM.EasyInstall;
using IBM.TVT;
using IBM.TVT.AppModule.BreakLogo;
using IBM.TVT.RuntimeInfo;
using IBM.TVT.Site;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Microsoft.Win32;
using System.Management;
using Evritra.VantageService.Utilities;
using System.ServiceProcess;
using Newtonsoft.Json;
using Tvsu.Util;

namespace Tvsu.Sdk
{
    /// <summary>
    /// Exposed only through the static Instance property, so all callers share one database handle,
    /// one environment and one current task.
    /// </summary>
    public class SuSdk
    {
        /// <summary>
        /// Assigned in StartApplication only after the enabled check passes; the shutdown, status
        /// and reload methods depend on it being set.
        /// </summary>
        private Tvsu.Engine.DataBase db;
        /// <summary>
        /// Assigned first in StartApplication because IsAplicationEnabled reads its Disable value.
        /// </summary>
        private Tvsu.Environment.EnvironmentManager env;
        private Tvt.UNC_Authenticator.UNCAuthenticator unc;
        /// <summary>
        /// Holds the most recently started task; every operation that runs a task overwrites it.
        /// </summary>
        private Tvsu.Engine.Task.Task task;
        private const string PRODUCT_KEY = @"SOFTWARE\Evritra\System Update";
        private const string VALUE_DIRECTORY = "InstallationDir";
        private const string LAUNCHED = "LastLaunchedArgs";
        private const string keyname = "disabled";
        private const string APPNAME = "Tvsu";
        private const string REGISTRY_SUBKEY = @"SOFTWARE\Evritra\MND\TVSUAPPLICATION\";
        private const string UNC = "NetPath";
        /// <summary>
        /// Set to true by CheckRebootStatus when any update passed to an install call has
        /// INSTALL_AFTER_REBOOT status; nothing in this class clears it.
        /// </summary>
        private bool isInstallAfterReboot = false;
        private string appName = "TVSUAPPLICATION";
        /// <summary>
        /// Cleared by ShutDownApplication, so the next Instance access builds a new object and runs
        /// StartApplication again.
        /// </summary>
        private static SuSdk instance = null;
        private static object lockInstance = new object();
        /// <summary>
        /// Static, so the value is shared across instances and survives a shutdown and re-creation;
        /// it starts as an empty string.
        /// </summary>
        private static string startMode = "";
        public static string StartMode
        {
            get
            {
                return startMode;
            }
            set
            {
                startMode = value;
            }
        }
        /// <summary>
        /// Returns false only when env.Disable equals "YES" ignoring case, so any other value,
        /// including a null one, counts as enabled. If env itself is null, the
        /// NullReferenceException is printed to the console and the method falls through to true.
        /// </summary>
        public bool IsAplicationEnabled()
        {
            try
            {
                if (String.Compare(env.Disable, "YES", true) == 0)
                {
                    return false;
                }
            }
            catch (NullReferenceException ex)
            {
                Console.WriteLine(ex.Message.ToString());
            }
            return true;
        }

        /// <summary>
        /// The first access builds the object and immediately runs StartApplication, so the
        /// environment and database are ready before any other member is used.
        /// </summary>
        public static SuSdk Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SuSdk();
                    instance.StartApplication();
                }
                return instance;
            }
        }
        /// <summary>
        /// Private so that instances can be created only through Instance, which always pairs
        /// construction with StartApplication.
        /// </summary>
        private SuSdk()
        {
        }
        /// <summary>
        /// The order matters: the environment must be loaded before the enabled check, and the
        /// database is opened only after that check passes.
        /// </summary>
        private void StartApplication()
        {
            env = Tvsu.Environment.EnvironmentManager.Instance;
            try
            {
                // Write system environment info
                LogUtil.Logger.Error("Application runs with the framework: " + System.Environment.Version.ToString());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Unable to detect the version, e:" + ex.Message);
            }
            // On a disabled configuration, shuts down, ends the helper process if one can be
            // killed, and leaves the environment before the database would be opened.
            if (!IsAplicationEnabled())
            {
                // db is not assigned yet at this point; ShutDownApplication catches any failure in
                // its own try block and still clears the static instance in its finally.
                ShutDownApplication();
                LogUtil.Logger.Warn("The application is disabled, then we must finish right here.");
                // KillProcessFunc is a delegate that may not be set, so it is only called when
                // present.
                if (Common.tvt_util.DllImportWrapper.KillProcessFunc != null)
                {
                    Common.tvt_util.DllImportWrapper.KillProcessFunc("UNCServer.exe");
                }
                Tvsu.Util.Tools.SUExitEnvironment();
            }
            db = Tvsu.Engine.DataBase.Instance;
            // Language is static on the Update bean, so this sets the active display language for
            // every update object at once.
            Tvsu.Beans.Update.Language = Tvsu.Nls.NlsResources.Instance.ActiveLanguage;
            LogUtil.Logger.Info("Starting the Application");
        }

        /// <summary>
        /// Never returns null: a null list yields an empty array. ArrayList.ToArray with a type
        /// throws InvalidCastException if any element is not an Update.
        /// </summary>
        private Tvsu.Beans.Update[] ArrayListToUpdate(ArrayList alist)
        {
            if (alist != null)
            {
                return (Tvsu.Beans.Update[])alist.ToArray(typeof(Tvsu.Beans.Update));
            }
            return (Tvsu.Beans.Update[])new ArrayList().ToArray(typeof(Tvsu.Beans.Update));
        }

        /// <summary>
        /// Errors from closing the database or environment are logged, not rethrown; the finally
        /// always clears the singleton so a later Instance access starts over.
        /// </summary>
        public void ShutDownApplication()
        {
            try
            {
                db.ShutDownDataBase();
                env.closeEM();
                LogUtil.Logger.Info("Shut Down the Application");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error shutting down the application, e: " + ex.Message);
            }
            finally
            {
                SuSdk.instance = null;
            }
        }

        /***
         * Synchronous getApplicableUpdate.
         * 
         * Throws exception in case of an unavoidable error happened.
         * input: SearchingFolderDelegate spd:to display the searching folder msg. 
         *        showErrMsgDelegate displayErrMsgDelegate:to display error msg.
         * 
         * Returns the updates required to install in the local computer.
         * Returns an empty array if no update is required or no match found.
         */
        public Tvsu.Beans.Update[] GetApplicableUpdates(Tvt.Helpcenter.LocalRepository.searchingFolderDelegate spd, showErrMsgDelegate sed, Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, AutoUpdateRequest autoUpdateRequest = null)
        {
            // Called only for its side effect; the return value is not used here.
            Tvsu.Environment.EnvironmentManager.IsOfferEnabled();
            // Throws before any task starts when the configured selection server does not begin
            // with the required prefix.
            CheckServerURL();
            LogUtil.Logger.Info("Get Applicable Updates");
            // Replaces the shared task, so progress, cancel and pause calls from now on target
            // this search.
            task = new Tvsu.Engine.Task.ApplicableUpdatesTask(executeType, isCmdNeedFilter, autoUpdateRequest);
            task.spDelegate = spd;
            task.seDelegate = sed;
            // Runs synchronously; Response and Session are read only after it returns.
            task.StartExecution();
            LogUtil.Logger.Info("Return Applicable Updates");
            // RemoveDownloadFailedUpdates edits the task's list in place and then removes
            // duplicate IDs before the policy filter sees it.
            ArrayList filterapplicableupdates = RemoveDownloadFailedUpdates((ArrayList)task.Response);
            // The final true makes the policy filter record each rejected update as NotApplicable
            // in the update history.
            Tvsu.Beans.Update[] updates = ArrayListToUpdate(RemoveUpdatesByPackageTypePolicy(filterapplicableupdates, executeType, isCmdNeedFilter, true));
            // History rows are written only when isCmdNeedFilter is set; other callers get the
            // filtered array with no history written here.
            if (isCmdNeedFilter)
            {
                SaveApplicableUpdatesInHistoryDatabase(updates, executeType);
            }

            // When nothing survives filtering and the session holds an exception, that exception
            // is thrown instead of returning an empty array, so callers can tell a failure from
            // "no updates".
            if (updates.Length == 0 && task.Session.Gex != null) throw task.Session.Gex;
            if (updates.Length == 0 || !HasCriticalUpdates(updates))
            {
                try
                {
                    foreach (String value in Tvsu.Environment.EnvironmentManager.Instance.AryStrLocalRepositories)
                    {
                        if (value.ToUpper() == "SUPPORTCENTER")
                        {
                            break;
                        }
                    }
                }
                catch { }
            }
            return updates;
        }

        //get critical update info by Update
        public static UpdateInformation setCriticalUpdateInfo(Tvsu.Beans.Update updt)
        {
            UpdateInformation upInfo = new UpdateInformation();
            upInfo.PackageID = (updt.Id);
            // Starts empty so the field is never null when the update has no detector or no
            // co-requisites.
            upInfo.CoreqPackageID = ("");

            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
            {

                string CoreqPackageID = string.Empty;
                for (int i = 0; i < updt.Detector.CoreqUpdates.Length; i++)
                {
                    // Each co-requisite ID is followed by a comma; for IDs A and B this builds
                    // "A,B,", and the next step trims it to "A,B".
                    CoreqPackageID += updt.Detector.CoreqUpdates[i].Id + ",";
                }

                // Guards the trim so an empty co-requisite array leaves an empty string instead of
                // failing on Substring.
                if (CoreqPackageID.Length > 0)
                {
                    CoreqPackageID = CoreqPackageID.Substring(0, CoreqPackageID.Length - 1);
                }

                upInfo.CoreqPackageID = CoreqPackageID;
            }

            upInfo.PackageName = (updt.Package.Name);
            upInfo.PackageDesc = (updt.Title);
            upInfo.PackageVersion = (updt.Package.Version);
            upInfo.CurrentInstalledVersion = (updt.Package.InstalledVersion);
            DateTime releaseDate = updt.Package.ReleaseDate.Date;
            // Month and day are padded to two digits, so month 3 and day 7 become "03" and "07",
            // giving a year-month-day string.
            upInfo.PackageReleaseDate = (releaseDate.Year.ToString() + "-" + releaseDate.Month.ToString("00") + "-" + releaseDate.Day.ToString("00"));
            upInfo.PackageVendor = (updt.Package.Vendor.VendorValue);

            // Type, severity and reboot type are left unset when the package lacks that element,
            // so downstream comparisons against them simply fail to match.
            if (updt.Package.PackageType != null)
                upInfo.PackageType = (updt.Package.PackageType.Type.ToString());
            if (updt.Package.Severity != null)
                upInfo.PackageSeverity = (updt.Package.Severity.Type.ToString());
            if (updt.Package.Reboot != null)
                upInfo.PackageRebootType = (updt.Package.Reboot.Type.ToString());

            upInfo.PackageSize = (updt.DownloadSize.ToString());
            upInfo.DiskSpaceRequired = (updt.DiskSpaceNeeded.ToString());
            upInfo.PackageTips = (updt.Summary);

            var readmeFileToDown = updt.GetReadmeFiles();
            // Only the first readme file's server path is used; with no readme files the URL stays
            // unset.
            if (readmeFileToDown.Count > 0)
            {
                var readmeFile = (Tvt.FileDownloader.FileToDownloadBean)readmeFileToDown[0];
                upInfo.ReadmeUrl = (readmeFile.ServerPath);
            }

            return upInfo;
        }

        /// <summary>
        /// Records each update as Applicable or NotApplicable in the update history, and exports
        /// the history to WMI at the end when the environment check returns true.
        /// </summary>
        private void SaveApplicableUpdatesInHistoryDatabase(Tvsu.Beans.Update[] updates, Tvt.Util.Enum.ExecuteType executeType)
        {
            // Defaults used when the schedule file is missing or lacks these entries;
            // IsNeedSchedulerAndGetSchedulerInfo overwrites them from the file.
            string packagetype = SchedulePackageType.Critical.ToString();
            string RecommendedAutoUpdates = RecommendedSwitch.ON.ToString();
            Dictionary<string, PackageTypeSwitch> packageTypeFilters = new Dictionary<string, PackageTypeSwitch>();
            Instance.IsNeedSchedulerAndGetSchedulerInfo(ref packagetype, ref RecommendedAutoUpdates, packageTypeFilters, Environment.EnvironmentManager.IsFirstTimeScheduler);

            Tvsu.UpdateHistory.UpdateHistoryManager updateManager = new Tvsu.UpdateHistory.UpdateHistoryManager();
            foreach (Tvsu.Beans.Update updt in updates)
            {
                // Only background runs apply the auto-update switches; every other execute type
                // records each update as Applicable.
                if (executeType == Tvt.Util.Enum.ExecuteType.BackGround) //SAPI "All" oprate UGS, no need this policy 
                {
                    ArrayList list = new ArrayList();
                    UpdateInformation item = setCriticalUpdateInfo(updt);
                    // The list is filled only when the update passes the switches, so an empty
                    // list means it was filtered out.
                    CheckPackageTypeListForAutoUpdate(packagetype, RecommendedAutoUpdates, packageTypeFilters, list, item);

                    if (list.Count == 0)
                    {
                        LogUtil.Logger.Info(string.Format("Won't save the package - {0} - as Applicable because it doesn't meet the UI Auto update filtering", updt.LocalPath + updt.FileName));
                        updateManager.SaveUpdateHistory(updt, "NotApplicable", "");
                        continue;
                    }
                }
                updateManager.SaveUpdateHistory(updt, "Applicable", "");
            }

            if (Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled())
                updateManager.ExportUpdateHistoryToWmi();
        }

        /// <summary>
        /// The server value is lowercased before the prefix check, so a prefix that differs only in
        /// case still passes; any other value is logged and raises
        /// HelpCenterInvalidServerException.
        /// </summary>
        private void CheckServerURL()
        {
            if (!Tvsu.Environment.EnvironmentManager.Instance.SelectionServer.ToLower().StartsWith("https://downloads.updates.example/"))
            {
                LogUtil.Logger.Error("The server URL is invalid, pls check the configuration and try again!:" + Tvsu.Environment.EnvironmentManager.Instance.SelectionServer);
                throw new Tvsu.Engine.Process.HelpCenterInvalidServerException();
            }
        }

        /***
         * Inside this method we remove all the updates that have not completed their 
         * downloading, this is the ones missing files or having CRC differences.
         */
        private System.Collections.ArrayList RemoveDownloadFailedUpdates(System.Collections.ArrayList list)
        {
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Tvsu.Beans.Update updt = (Tvsu.Beans.Update)list[i];

                    /*Now we have to check if the update has external files
                     * if this is the case then we have check if local files are corrected
                     */
                    if (updt != null)
                    {
                        ArrayList externalFiles = updt.GetExternalFiles();

                        foreach (Tvt.FileDownloader.FileToDownloadBean file in externalFiles)
                        {
                            // File existence is checked first, so the CRC check only runs on files
                            // that exist.
                            if (!System.IO.File.Exists(file.LocalPath) || !Tvsu.Util.StringUtil.CheckFileCRC(file.LocalPath, file.CRC))
                            {
                                list.RemoveAt(i);
                                // Steps the index back after RemoveAt so the next element is not
                                // skipped: with [A, B, C] and B failing at index 1, i goes to 0,
                                // the loop moves it to 1, and C is checked next.
                                i--;
                                // Existence is checked again so the reason names a missing file in
                                // preference to a CRC mismatch.
                                string reason = (!System.IO.File.Exists(file.LocalPath)) ? "ExternalFileNotExist" : "ExternalFileCrcNotMatch";
                                Tvsu.UpdateHistory.UpdateHistoryManager updateManager = new Tvsu.UpdateHistory.UpdateHistoryManager();
                                updateManager.SaveUpdateHistory(updt, "NotApplicable",reason);

                                LogUtil.Logger.Info(string.Format("The update {0} download failed, the file {1} does not exist or the file's CRC is incorrect..",updt.Title, updt.LocalPath));
                                // Leaves the file loop once the update is removed, so it is
                                // recorded only once.
                                break;
                            }
                        }
                    }
                }
            }


            // Duplicates are removed only after failed downloads, so a failed copy cannot hide a
            // good copy with the same ID.
            return RemoveDuplicateIDs(list);
        }

        /// <summary>
        /// Returns a new list holding the updates that meet the configured type and severity
        /// policy, or the input list itself, same reference and possibly null, when no filter
        /// applies. BackGround always applies it, Schedule only when isCmdNeedFilter is set, and
        /// Manual only when the general filter is enabled; any other execute type is never
        /// filtered.
        /// </summary>
        internal ArrayList RemoveUpdatesByPackageTypePolicy(ArrayList list, Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, bool isNeedToSaveWmi = false)
        {
            ArrayList filterList = new ArrayList();
            bool usePackageTypeFilter = false;
            Tvsu.UpdateHistory.UpdateHistoryManager updateManager = new Tvsu.UpdateHistory.UpdateHistoryManager();
            switch (executeType)
            {
                case Tvt.Util.Enum.ExecuteType.BackGround:
                case Tvt.Util.Enum.ExecuteType.Schedule:
                    if (executeType == Tvt.Util.Enum.ExecuteType.BackGround || (executeType == Tvt.Util.Enum.ExecuteType.Schedule && isCmdNeedFilter))
                    {
                        // AutoPackageTypeFilterValue has three states: null uses the general
                        // policy if it is enabled, true uses the auto policy, and false applies no
                        // filter.
                        if (Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue == null)
                        {
                            //Use general package policy filter
                            if (Tvsu.Environment.EnvironmentManager.Instance.PackageTypeFilterEnabled)
                            {
                                // The flag is set before the null check, so an enabled filter with
                                // a null input returns an empty list instead of null.
                                usePackageTypeFilter = true;
                                if (list != null)
                                {
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        Tvsu.Beans.Update updt = (Tvsu.Beans.Update)list[i];
                                        // Null entries are never added to filterList, so they
                                        // disappear whenever a filter applies.
                                        if (updt != null)
                                        {
                                            if (CheckIfUpdateMeetConfiguredPackageTypeAndSeverityPolicy(updt,false))
                                            {
                                                filterList.Add(list[i]);
                                            }
                                            else if (isNeedToSaveWmi)
                                            {
                                                //save update history as not applicable
                                                updateManager.SaveUpdateHistory(updt, "NotApplicable","");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Use auto package policy filter
                            if (Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue == true)
                            {
                                usePackageTypeFilter = true;
                                if (list != null)
                                {
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        Tvsu.Beans.Update updt = (Tvsu.Beans.Update)list[i];
                                        if (updt != null)
                                        {
                                            // Passing true selects the auto-update variant of each
                                            // policy setting instead of the general one.
                                            if (CheckIfUpdateMeetConfiguredPackageTypeAndSeverityPolicy(updt,true))
                                            {
                                                filterList.Add(list[i]);
                                            }
                                            else if (isNeedToSaveWmi)
                                            {
                                                //save update history as not applicable
                                                updateManager.SaveUpdateHistory(updt, "NotApplicable", "");
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        
                    }
                    break;
                case Tvt.Util.Enum.ExecuteType.Manual:
                    if (Tvsu.Environment.EnvironmentManager.Instance.PackageTypeFilterEnabled)
                    {
                        usePackageTypeFilter = true;
                        if (list != null)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                Tvsu.Beans.Update updt = (Tvsu.Beans.Update)list[i];
                                if (updt != null)
                                {
                                    if (CheckIfUpdateMeetConfiguredPackageTypeAndSeverityPolicy(updt,false))
                                    {
                                        filterList.Add(list[i]);
                                    }
                                    else if (isNeedToSaveWmi)
                                    {
                                        //save update history as not applicable
                                        updateManager.SaveUpdateHistory(updt, "NotApplicable", "");
                                    }
                                }
                            }
                        }
                    }
                    break;
            }

            // Without a policy the caller gets the original list back, including any null entries.
            if (!usePackageTypeFilter)
            {
                filterList = list;
            }

            return filterList;
        }

        /// <summary>
        /// To cover Offer commercial dock firmware auto update case only when Vantage LE is installed separately.
        /// </summary>
        /// <param name="forDockFirmware"></param>
        /// <returns></returns>
        private static bool IsAutoUpdateDockForCommercial(bool forDockFirmware)
        {
            EnvironmentUtilitiesWrapper utilsWrap = new EnvironmentUtilitiesWrapper();
            // Both conditions must hold; when forDockFirmware is false the installed check is
            // skipped by short-circuit evaluation.
            return forDockFirmware && utilsWrap.IsOnlyVantageLEInstalled();
        }

        /// <summary>
        /// Looks up one setting in a five-by-three grid: the package type picks the group
        /// (APPLICATION, BIOS, DRIVER, FIRMWARE, or Others for any other type) and the severity
        /// picks Critical, Optional or Recommended. For example, DRIVER with RECOMMENDED returns
        /// RecommendedDriverChecked(isAuto). A null severity element, or a severity type outside
        /// those three, leaves the result false.
        /// </summary>
        public bool CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(Tvt.XmlPackageProcessor.PackageType packageType, Tvt.XmlPackageProcessor.SeverityElement severityElement,bool isAuto)
        {
            bool isMeetConfig = false;
            switch (packageType)
            {
                case Tvt.XmlPackageProcessor.PackageType.APPLICATION:
                    if (severityElement != null)
                    {
                        switch (severityElement.Type)
                        {
                            case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.CriticalApplicationChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.OptionalApplicationChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.RecommendedApplicationChecked(isAuto);
                                break;
                        }
                    }
                    break;
                case Tvt.XmlPackageProcessor.PackageType.BIOS:
                    if (severityElement != null)
                    {
                        switch (severityElement.Type)
                        {
                            case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.CriticalBIOSChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.OptionalBIOSChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.RecommendedBIOSChecked(isAuto);
                                break;
                        }
                    }
                    break;
                case Tvt.XmlPackageProcessor.PackageType.DRIVER:
                    if (severityElement != null)
                    {
                        switch (severityElement.Type)
                        {
                            case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.CriticalDriverChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.OptionalDriverChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.RecommendedDriverChecked(isAuto);
                                break;
                        }

                    }
                    break;
                case Tvt.XmlPackageProcessor.PackageType.FIRMWARE:
                    if (severityElement != null)
                    {
                        switch (severityElement.Type)
                        {
                            case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.CriticalFirmwareChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.OptionalFirmwareChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.RecommendedFirmwareChecked(isAuto);
                                break;
                        }
                    }
                    break;
                default:
                    if (severityElement != null)
                    {
                        switch (severityElement.Type)
                        {
                            case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.CriticalOthersChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.OptionalOthersChecked(isAuto);
                                break;
                            case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
                                isMeetConfig = Tvsu.Environment.EnvironmentManager.Instance.RecommendedOthersChecked(isAuto);
                                break;
                        }
                    }
                    break;
            }

            return isMeetConfig;
        }

        /// <summary>
        /// Passes an update only when its own type and severity are allowed and every co-requisite
        /// passes the same check recursively. For example, a critical driver whose co-requisite is
        /// an optional BIOS package is rejected when OptionalBIOSChecked returns false. A null
        /// update, or one with no package or package type, is rejected.
        /// </summary>
        bool CheckIfUpdateMeetConfiguredPackageTypeAndSeverityPolicy(Tvsu.Beans.Update update, bool isAuto)//EnhancedBFU
        {
            bool packageTypeAndSeverityIsMeetConfig = true;
            bool corequpdateavailable = true;

            if (update == null) return false;

            if (update.Package != null && update.Package.PackageType != null)
            {
                packageTypeAndSeverityIsMeetConfig = CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(update.Package.PackageType.Type, update.Package.Severity, isAuto);
            }
            else { packageTypeAndSeverityIsMeetConfig = false; }

            //check if packageTypeAndSeverityIsMeetConfig = true and then check if there is CoreUpdates are available          
           if (packageTypeAndSeverityIsMeetConfig && update.Detector != null && update.Detector.CoreqUpdates != null)
               {
                   for (int i = 0; i < update.Detector.CoreqUpdates.Length; i++)
                   {
                       corequpdateavailable = CheckIfUpdateMeetConfiguredPackageTypeAndSeverityPolicy(update.Detector.CoreqUpdates[i], isAuto);
                       
                       if (!corequpdateavailable)
                       {
                         break;
                       }
                   }
                }
 
           return packageTypeAndSeverityIsMeetConfig && corequpdateavailable;

        }

        /***
         * Remove the duplicate elements from the ArrayList
         */
        private ArrayList RemoveDuplicateIDs(ArrayList arr)
        {
            if (arr != null)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    Tvsu.Beans.Update update1 = (Tvsu.Beans.Update)arr[i];
                    for (int j = i + 1; j < arr.Count; j++)
                    {
                        Tvsu.Beans.Update update2 = (Tvsu.Beans.Update)arr[j];
                        if (update1 != null && update2 != null && update1.Id.ToLower() == update2.Id.ToLower())
                        {
                            arr.RemoveAt(j);
                            // Steps j back after removal so the element that slides into position
                            // j is compared too.
                            j--;
                        }
                    }
                }
            }
            return arr;
        }

        /***
         * Synchronous install Updates.
         * When the install completes successfully, this method returns an array with 
         * all the updates successfully installed.
         * 
         * INPUT: 
         * updatesInstall: the updates to be install
         */
        public Tvsu.Beans.Update[] InstallUpdates(Tvsu.Beans.Update[] updatesInstall, Tvsu.Beans.Update[] updatesDefer, Tvt.FileDownloader.downloadingDelegate downDelegate)
        {
            LogUtil.Logger.Info("Install Updates");
            CheckRebootStatus(updatesInstall);
            task = new Tvsu.Engine.Task.InstallUpdatesTask(downDelegate, true);
            ((Tvsu.Engine.Task.InstallUpdatesTask)task).InstallDeferred = false;
            /*
             * It is important that the deferred updates will be executed before the chosen updates
             */
            task.Deferred = updatesDefer;
            task.Request = updatesInstall;
            task.StartExecution();
            LogUtil.Logger.Info("Return install Updates");
            return ArrayListToUpdate((ArrayList)task.Response);
        }

        /***
       * Synchronous install Updates.
       * When the download completes successfully, this method returns an array with 
       * all the updates successfully downloaded.
       * 
       * INPUT: 
       * updatesInstall: the updates to be install
       */
        public Tvsu.Beans.Update[] DownloadUpdates(Tvsu.Beans.Update[] updatesInstall, Tvsu.Beans.Update[] updatesDefer, Tvt.FileDownloader.downloadingDelegate downDelegate)
        {
            LogUtil.Logger.Info("Download Updates");
            task = new Tvsu.Engine.Task.DownloadUpdatesTask(downDelegate, true);
            /*
            * It is important that the deferred updates will be executed before the chosen updates
            */
            task.Deferred = updatesDefer;
            task.Request = updatesInstall;
            task.StartExecution();
            LogUtil.Logger.Info("Return download Updates");
            Tvsu.Beans.Update[] objUpdates = null;
            if (!task.isCancel)
            {
                objUpdates = ArrayListToUpdate((ArrayList)task.Response);
            }
            return objUpdates;
        }

        /// <summary>
        /// Unlike InstallUpdates, this path does no reboot-status check and has no download
        /// delegate or deferred list.
        /// </summary>
        public Tvsu.Beans.Update[] ContinueToInstallUpdates(Tvsu.Beans.Update[] updatesInstall)
        {
            LogUtil.Logger.Info("Continue to install updates");
            task = new Tvsu.Engine.Task.ContinueInstallUpdatesTask();
            task.Request = updatesInstall;
            task.StartExecution();
            LogUtil.Logger.Info("Finish installing updates");
            return ArrayListToUpdate((ArrayList)task.Response);
        }

        /// <summary>
        /// Uses the same install task with InstallDeferred set to true and no download delegate;
        /// the given updates are the request and no separate deferred list is set.
        /// </summary>
        public Tvsu.Beans.Update[] InstallDeferredUpdates(Tvsu.Beans.Update[] updatesInstall)
        {
            LogUtil.Logger.Info("Install Deferred Updates");
            CheckRebootStatus(updatesInstall);
            task = new Tvsu.Engine.Task.InstallUpdatesTask(null, true);
            ((Tvsu.Engine.Task.InstallUpdatesTask)task).InstallDeferred = true;
            task.Request = updatesInstall;
            task.StartExecution();
            LogUtil.Logger.Info("Return Install Deferred Updates");
            return ArrayListToUpdate((ArrayList)task.Response);
        }
        /***
         * Check if we have an installable after reboot update
         */
        private void CheckRebootStatus(Tvsu.Beans.Update[] ups)
        {
            if (ups != null)
            {
                foreach (Tvsu.Beans.Update updt in ups)
                {
                    if (updt.Status == Tvsu.Beans.UpdateStatus.INSTALL_AFTER_REBOOT)
                    {
                        this.isInstallAfterReboot = true;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Reports on the most recent task only; task is null until some operation has started one,
        /// so call this only after that.
        /// </summary>
        public Tvsu.Sdk.Event.TaskEvent getCurrentTaskProgress()
        {
            return this.task.Progress;
        }

        /***
         * Get the documents files path
         * The Update bean accepts either one file in external or extended form,
         * but either way is accessed by getLicense or getReadme methods
         */

        //title summary description tips will not change by language.
        //Currently,the online server only support English.
        //Therefore,do not need to implement multi-language for those title and notes
        public string GetReadme(Tvsu.Beans.Update update)
        {
            return GetLicenseOrReadme(update, true);
        }

        public string GetLicense(Tvsu.Beans.Update update)
        {
            return GetLicenseOrReadme(update, false);
        }

        /// <summary>
        /// Returns the local path of the update's first readme or license file, downloading it
        /// first when it is not on disk. The download runs synchronously for this one update, and
        /// the file is checked again afterwards; null means there was no file bean or the download
        /// did not produce the file. The chosen file list must have at least one entry, since index
        /// 0 is read directly.
        /// </summary>
        private string GetLicenseOrReadme(Tvsu.Beans.Update update, bool ReadmeFile)
        {
            LogUtil.Logger.Trace("Getting the license for update: " + update);

            LogUtil.Logger.Trace("Getting the Readme files: " + ReadmeFile);

            IList ups = new ArrayList();
            Tvt.FileDownloader.FileToDownloadBean fdb = null;
            string filePath = "";

            ups.Add(update);

            if (ReadmeFile)
            {
                fdb = (Tvt.FileDownloader.FileToDownloadBean)update.GetReadmeFiles()[0];
                if (fdb == null)
                {
                    LogUtil.Logger.Trace("the readme file bean is null");
                    return null;
                }
                filePath = fdb.LocalPath;
            }
            else
            {
                fdb = (Tvt.FileDownloader.FileToDownloadBean)update.GetLicenseFiles()[0];
                if (fdb == null)
                {
                    LogUtil.Logger.Trace("the readme file bean is null");
                    return null;
                }
                filePath = fdb.LocalPath;
            }

            if (File.Exists(filePath))
            {
                return filePath;
            }
            else
            {
                // Replaces the shared task, so progress and cancel calls now target this document
                // download; IgnoreRMLicCRCSize comes from the environment settings.
                this.task = new Tvsu.Engine.Task.DocsDownloadTask(this.env.IgnoreRMLicCRCSize);
                ((Tvsu.Engine.Task.DocsDownloadTask)this.task).Readme = ReadmeFile;
                this.task.Request = ups;
                this.task.StartExecution();
            }

            if (File.Exists(filePath))
            {
                return filePath;
            }

            return null;
        }

        /***
         * Reload the updates on the updateList DB
         */
        public void ReloadUpdateData()
        {
            db.LoadUpdateData();
        }

        /***
         * Get the updates by their status
         */
        public Tvsu.Beans.Update[] GetUpdatesByStatus(Tvsu.Beans.UpdateStatus status)
        {
            // A null result from the database becomes an empty array through ArrayListToUpdate.
            return ArrayListToUpdate((ArrayList)this.db.GetUpdateWithStatus(status));
        }

        /// <summary>
        /// Validates the server and runs the hello task to completion before the OS, OS language
        /// and MTM values are read from the environment.
        /// </summary>
        public Tvsu.Beans.SystemProperties GetSystemProperties()
        {
            CheckServerURL();

            LogUtil.Logger.Info("Get the System Properties");

            task = new Tvsu.Engine.Task.HelloTask();
            task.StartExecution();

            Tvsu.Beans.SystemProperties props = new Tvsu.Beans.SystemProperties();
            props.Os = env.QOS;
            props.OsLanguage = env.QOSLang;
            props.Mtm = env.MTM;

            LogUtil.Logger.Info("Return the System Properties");

            return props;
        }

        /// <summary>
        /// Reads the same properties as GetSystemProperties but does no server check and runs no
        /// task. It first waits for the first running process whose name matches IA.
        /// </summary>
        public Tvsu.Beans.SystemProperties GetMTMProperties()
        {
            LogUtil.Logger.Info("Get the System Properties");
            try
            {
                Process[] processes = Process.GetProcesses();

                foreach (Process p in processes)
                {
                    if (Tvt.Util.StringUtilities.Compare(p.ProcessName, "IA", true))
                    {
                        // Waits at most 2 * 60 * 1000 = 120000 milliseconds, two minutes, and then
                        // continues whether or not that process has exited.
                        p.WaitForExit(2 * 60 * 1000);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("An error occurred while checking if IA is running.");
            }
            Tvsu.Beans.SystemProperties props = new Tvsu.Beans.SystemProperties();
            props.Os = env.QOS;
            props.OsLanguage = env.QOSLang;
            props.Mtm = env.MTM;

            LogUtil.Logger.Info("Return the System Properties");

            return props;
        }

        /// <summary>
        /// Reports on the most recent task only; false when no task has been started since this
        /// instance was created.
        /// </summary>
        public bool IsTaskRunning()
        {
            if (this.task == null)
            {
                LogUtil.Logger.Info("The task is not running and is null");
                return false;
            }
            LogUtil.Logger.Info("Is the task running? " + this.task.Running);
            return this.task.Running;
        }

        /** Cancel what ever it's doing right now */
        public void CancelCurrentTask()
        {
            if (this.task == null)
            {
                return;
            }
            LogUtil.Logger.Info("Cancelling the current Task");
            this.task.Cancel();
        }

        /** Decline a update and not include in the Grid*/
        public void DeclineUpdate(Tvsu.Beans.Update update)
        {
            LogUtil.Logger.Info("Decline update");

            // Exceptions from the status change are logged and swallowed, so the caller gets no
            // failure signal.
            try
            {
                db.ChangeStatus(update, Tvsu.Beans.UpdateStatus.DECLINED);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Unable to decline the update, e:" + ex.Message);
            }
            LogUtil.Logger.Info("Decline update success");
        }

        /** Restore a declined update and put it into the Grid again*/
        public void RestoreDeclinedUpdates(Tvsu.Beans.Update[] updates)
        {
            LogUtil.Logger.Info("Restore Declined updates");
            // One try block covers the whole loop, so an exception stops the remaining updates
            // from being restored; a null array also lands in the catch.
            try
            {
                foreach (Tvsu.Beans.Update update in updates)
                {
                    db.ChangeStatus(update, Tvsu.Beans.UpdateStatus.PICK_LIST);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Unable to restore the declined update, e:" + ex.Message);
            }
            LogUtil.Logger.Info("Restore Declined updates success");
        }

        /***
         * System update needs to check the expired packages.
         */
        public void DeleteExpiredAndNotSupportedUpdates()
        {
            LogUtil.Logger.Info("Deleting expired and not supported");
            db.DeleteExpiredAndNotSupportedUpdates();
            LogUtil.Logger.Info("Deleting expired and not supported success");
        }

        /// <summary>
        /// Hidden, declined and deferred updates are ignored; returns true at the first remaining
        /// update with CRITICAL severity.
        /// </summary>
        private bool HasCriticalUpdates(Tvsu.Beans.Update[] ups)
        {
            bool critical = false;
            foreach (Tvsu.Beans.Update updt in ups)
            {
                if (!(updt.Package.Hide) && !(updt.Status == Tvsu.Beans.UpdateStatus.DECLINED) &&
                    !(updt.Status == Tvsu.Beans.UpdateStatus.DEFERRED))
                {
                    if (Tvt.XmlPackageProcessor.SeverityType.CRITICAL == updt.Package.Severity.Type)
                    {
                        critical = true;
                        break;
                    }
                }
            }
            return critical;
        }

        public void ReloadUpdates(Tvsu.Beans.Update[] updArr)
        {
            db.ReloadUpdates(updArr);
        }

        /// <summary>
        /// Computed once when the type is initialized, from the application data folder plus the
        /// session file name; IsNeedSchedulerAndGetSchedulerInfo reads it.
        /// </summary>
        public static string _UpdateScheduleXmlPath = string.Concat(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), @"session\UpdateSchedule.xml");

        public void DeletePauseUpdates()
        {
            db.DeletePauseUpdates();
        }

        /// <summary>
        /// Returns false when no task exists; otherwise returns whatever the task's Pause reports.
        /// </summary>
        public bool PauseCurrentTask(bool bPause)
        {
            if (task == null)
                return false;

            LogUtil.Logger.Info("Pausing the current Task");
            return task.Pause(bPause);
        }

        /// <summary>
        /// Check whether need to do schedule or not and
        /// get scheduler package type from schedule.xml file
        /// </summary>
        /// <param name="packagetype"></param>
        /// <returns></returns>
        /// 
        public bool IsNeedSchedulerAndGetSchedulerInfo(ref string packagetype, ref string RecommendedAutoUpdates, Dictionary<string, PackageTypeSwitch> packageTypeFilters, bool isFirstTimeScheduler)
        {
            bool isneedupdate = false;

            try
            {
                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    // Defaults to On, so a file without a SchedulerAbility entry counts as
                    // enabled.
                    string schedulerAbility = ScheduleSwitch.On.ToString().ToUpper();
                    string content = XElement.Load(_UpdateScheduleXmlPath).ToString();
                    SetScheduleRequest item = Tvt.Util.Serializer.Deserialize<SetScheduleRequest>(content);
                    // Items are applied in file order, so a repeated string entry leaves its last
                    // value.
                    foreach (var u in item.ScheduleleItem)
                    {
                        switch (u.name)
                        {
                            case "PackageType":
                                packagetype = u.value;
                                break;
                            case "SchedulerAbility":
                                schedulerAbility = u.value;
                                break;
                            case "RecommendedAutoUpdates":
                                RecommendedAutoUpdates = u.value;
                                break;
                            case "DriversAndOtherAutoUpdates":
                                // The value string sets two flags: "ON" gives active and on,
                                // "OnAndInactive" gives inactive and on, any other value
                                // containing "Inactive" gives inactive and off, and any other
                                // value gives active and off.
                                packageTypeFilters.Add("DriversAndOther", new PackageTypeSwitch
                                {
                                    IsSwitchActive = !u.value.Contains("Inactive"),
                                    IsSwitchOn = u.value == "ON" || u.value == "OnAndInactive" ? true : false
                                });
                                break;
                            case "BIOSAndFirmwareAutoUpdates":
                                packageTypeFilters.Add("BIOSAndFirmware", new PackageTypeSwitch
                                {
                                    IsSwitchActive = !u.value.Contains("Inactive"),
                                    IsSwitchOn = u.value == "ON" || u.value == "OnAndInactive" ? true : false
                                });
                                break;
                        }
                    }

                    // Both sides are uppercased, so "on" or "On" in the file matches; a first-time
                    // scheduler run forces true whatever the file says.
                    isneedupdate = (schedulerAbility.ToString().ToUpper() == ScheduleSwitch.On.ToString().ToUpper() || isFirstTimeScheduler) ? true : false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IsNeedSchedulerAndGetSchedulerInfo exception: " + ex.ToString());
            }

            return isneedupdate;
        }


        /// <summary>
        /// Check package type list for schedule update
        /// </summary>
        /// <param name="packagetype"></param>
        /// <param name="list"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public static void CheckPackageTypeListForAutoUpdate(string packagetype, string RecommendedAutoUpdates, Dictionary<string, PackageTypeSwitch> packageTypeFilters, ArrayList list, UpdateInformation item)
        {
            bool IsAllUpdateFromOfferNoCMDParams = false;
            if (Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue != null || Tvsu.Environment.EnvironmentManager.Instance.PackageTypeFilterEnabled)
            {
                if (Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue == false)//Auto update all for check new update GUI in offer side and UI Auto operates from the online server or the local update server.
                    IsAllUpdateFromOfferNoCMDParams = true;
            }
            else
                IsAllUpdateFromOfferNoCMDParams = true;

            if (IsAllUpdateFromOfferNoCMDParams)
            {
                string driverAndOther = "DriversAndOther";
                string bios = "BIOSAndFirmware";
                /***For Vantage 4.1
                         ** UI Auto Update            CMD Update  --- Same as check new update
                         *  Critical DAO            Critical, Critical & Recommended ( if only Recommended selected CMD won't install parameter -noicon)
                         *  Critical B&F            Critical, Critical & Recommended ( if only Recommended selected CMD won't install )
                         *  Recommended  DAO        Critial, Critical & Recommended ( if only Critical selected CMD will install all critical update)
                         *  Recommended B&F         Critical, Critical & Recommended ( if only Critical selected CMD will install all critical update)

                         *  Inactive DAO            (switch) CMD checkpackagetypelist
                         *  Inactive B&F            (switch) Critical only (Critical and Recommended select)
                         *  RecommendedInActive DAO (switch)                 (Critical selected show all critical )
                         *  RecommendedInActive B&F (switch)                 (Critical selected show all critical )                      
                         */
                if (packageTypeFilters.ContainsKey(driverAndOther) && packageTypeFilters[driverAndOther].IsSwitchActive && packageTypeFilters.ContainsKey(bios) && packageTypeFilters[bios].IsSwitchActive)
                {
                    // With both switches present and active, only critical or recommended items
                    // can be added; optional items never are.
                    if (item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.CRITICAL.ToString() || item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED.ToString())
                    {   //first use of scheduler case
                            // This reads the first-time state from the task-list database, not
                            // from the isFirstTimeScheduler value passed to
                            // IsNeedSchedulerAndGetSchedulerInfo.
                            if (Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler())
                        {
                            //For the first time, cron job gets the critical updates.
                            if (item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.CRITICAL.ToString())
                            {
                                list.Add(item.PackageID);
                            }
                        }
                        else
                        {
                            //For the rest, checkpackagetypes.
                            if (packageTypeFilters[driverAndOther].IsSwitchOn)
                            {
                                // The two switch checks split items by type: BIOS and FIRMWARE
                                // items follow the BIOSAndFirmware switch and every other type
                                // follows DriversAndOther, so an ID is added at most once.
                                if (item.PackageType != Tvt.XmlPackageProcessor.PackageType.BIOS.ToString() && item.PackageType != Tvt.XmlPackageProcessor.PackageType.FIRMWARE.ToString())
                                    list.Add(item.PackageID);
                            }

                            if (packageTypeFilters[bios].IsSwitchOn)
                            {
                                if (item.PackageType == Tvt.XmlPackageProcessor.PackageType.FIRMWARE.ToString() || item.PackageType == Tvt.XmlPackageProcessor.PackageType.BIOS.ToString())
                                    list.Add(item.PackageID);
                            }
                        }
                    }
                }
                else if (item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.CRITICAL.ToString() || (item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED.ToString() && packagetype == SchedulePackageType.CriticalAndRecommended.ToString()))
                {
                    list.Add(item.PackageID);
                }             
                else  //For the first time, cron job doesn't need to get the recommended updates.
                      // True: meaning that is not the first time - we can check the packagetypes.
                {
                    // For example, with package type Critical, a recommended DRIVER item is added
                    // here only if this is not the first scheduled run and RecommendedAutoUpdates
                    // is ON ignoring case; recommended items of any other type, and optional
                    // items, are not added.
                    if (Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler() == false)
                        if (RecommendedAutoUpdates.ToString().ToUpper() == RecommendedSwitch.ON.ToString())
                        {
                       
                            if (item.PackageType != null)
                            {
                                if (item.PackageType == Tvt.XmlPackageProcessor.PackageType.DRIVER.ToString())
                                {
                                    // The severity and type strings compared here come from the
                                    // enum names that setCriticalUpdateInfo wrote, so the names
                                    // match exactly.
                                    if (item.PackageSeverity == Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED.ToString())
                                        list.Add(item.PackageID);
                                }
         
                            }
                        }
                }
            }
            else
                list.Add(item.PackageID);
        }
    }
}
