/*
 * Handles system update requests: it builds the agent's schedule, defer, policy and ignored-driver
 * collaborators, starts a message pump for suspend and resume events, checks free disk space
 * before downloads, launches store apps, reports attached dock details, reads the metrics opt-in
 * from the registry, edits update history and advertises supported commands. Disk-space failures
 * are written to the update task list singleton before the exception leaves the check. Dock
 * details come from the USBDevInfo singleton, which must be refreshed before its fields are read.
 * History edits go through the plugin database, the history recorder and DataBase together, then
 * return a fresh history record.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Linq;
using Microsoft.Win32;
using Evritra.CertificateValidation;
using GarneVel.AddinInterface;
using Evritra.VantageService.UtilitiesExtensions;

using Evritra.VantageService.Utilities.Impersonate;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using Tvsu.Beans;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using System.Net.Http;
using System.Net.NetworkInformation;
using Client;
using Common.tvt_util;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.External;
using Tvsu.Installer;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;


namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        // getAvailableUpdatesDelegate and downloadAndinstallDelegate: the ones built are in SystemUpdateAgent.DownloadAndInstallUpdates.cs (Response callbacks, as the search in SystemUpdateAgent.SearchAndIgnore.cs and that file make them).

        private TriggerType _triggerType;

        private getAvailableUpdatesDelegate _getavailableupdatesdelegate;
        private downloadAndinstallDelegate _downloadandinstalldelegate;
        /// <summary>
        /// These readonly collaborators can be assigned only in the constructor, which builds each
        /// one through its Create method or, for the ignored-driver store, a file store over
        /// _IgnoredDriversJsonPath; a failure in any of them aborts construction.
        /// </summary>
        private readonly Defer.DeferUpdatesAgent _DeferUpdatesAgent;
        private readonly ScheduleUpdate.ScheduleUpdateBaseAgent _ScheduleUpdateAgent;
        private readonly ScheduleUpdate.ScheduleUpdateXML.IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        private readonly ScheduleUpdate.IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;
        private readonly IADPolicyAgentWrapper _ADPolicyAgentWrapper;
        private readonly DriverUpdateFilters.IIgnoredDriverStore _IgnoredDriverStore;

        /// <summary>
        /// Win32 wininet import, with the search limited to System32 so the DLL is resolved from
        /// the system directory; it returns whether the machine reports an Internet connection and
        /// writes connection flags to connectionDescription, and reservedValue must be 0.
        /// </summary>
        [DllImport("wininet.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);
        private const int MB_DEFAULT_DESKTOP_ONLY = 0x00020000;  //interacts with system's message box output. default it into the active window and desktop.
        /// <summary>
        /// Win32 MessageBox style flags are ORed together, for example MB_YESNO | MB_ICONWARNING
        /// gives 0x34; IDYES (6) and IDOK (1) are the button results a caller compares against.
        /// </summary>
        private const int MB_OK = 0x00000000;
        private const int MB_OKCANCEL = 0x00000001;
        private const int MB_ICONWARNING = 0x00000030;
        private const int MB_YESNO = 0x00000004;
        private const int IDYES = 0x6;
        private const int IDOK = 0x1;
        /// <summary>
        /// Points at the 32-bit registry view under HKLM, with BadgeStatus as the value name inside
        /// that key.
        /// </summary>
        private const string BadgeStatusRegistryPath = "HKLM\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin";
        private const string BadgeStatusRegistryKey = "BadgeStatus";
        /// <summary>
        /// Package family names; LaunchUwp turns such a name into an app user model ID by appending
        /// "!App".
        /// </summary>
        private const string UAP_FAMILYNAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string UAP_FAMILYNAME_BETA = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        private const string UAP_VANTAGE_LE_FAMILYNAME = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string CURRENT_UAP_NAME = "Evritra Vantage";
        private const string CURRENT_LE_UAP_NAME = "Evritra Commercial Vantage";
        public const string CURRENT_BAIYING_APP_NAME = "联想百应";
        private const string OLD_UAP_NAME = "Evritra Companion";

        /// <summary>
        /// The preload tags and the client IDs share the string values "Baiying", "Consumer" and
        /// "Commercial", so a tag and a client ID can compare equal.
        /// </summary>
        private const string PRELOAD_TAG_BAIYING = "Baiying";
        private const string PRELOAD_TAG_CONSUMER = "Consumer";
        private const string PRELOAD_TAG_COMMERCIAL = "Commercial";

        public const string CURRENT_LDM_APP_NAME = "Evritra Device Orchestration";
        public const string CURRENT_BAIYING_NAME = "Baiying";
        public const string CLIENTID_BAIYING = "Baiying";
        public const string CLIENTID_CONSUMER = "Consumer";
        public const string CLIENTID_COMMERCIAL = "Commercial";
        public const string CLIENTID_LDM = "Evritra Device Manager";

        /// <summary>
        /// Read-only static views of the backing fields, so every agent instance sees the same
        /// values.
        /// </summary>
        public static bool IsReportProgress => _IsReportProgress;

        //used to save the number of calling the API GetStatus().
        public static int CallGetStatusCount
        {
            get
            {
                return _callGetStatusCount;
            }
        }

        /// <summary>
        /// Sums the bytes the selected updates need, compares that with free space on the drive
        /// holding the common application data folder, and throws NotEnoughDiskSpace after marking
        /// every selected update; any other error is only logged so the download goes ahead.
        /// </summary>
        private void CheckAndHandleDiskSpaceBeforeDownload(string[] updatelist, System.Collections.Generic.Dictionary<string, Tvsu.Beans.Update> AvailableupdateList)
        {
            try
            {
                // compute total required size
                ulong required = 0;
                // A null list counts as empty, so required stays 0. Ids missing from
                // AvailableupdateList and sizes of 0 or less add nothing: for A=300 and B=0 with
                // an unknown C, required is 300.
                foreach (var id in updatelist ?? Array.Empty<string>())
                {
                    if (AvailableupdateList != null && AvailableupdateList.ContainsKey(id))
                    {
                        long need = AvailableupdateList[id].DiskSpaceNeeded;
                        if (need > 0)
                        {
                            // The cast runs only for positive sizes, so a negative value never
                            // wraps into a huge unsigned total.
                            required += (ulong)need;
                        }
                    }
                }

                // Use Windows disk API to check actual available disk space
                string commonAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                // Takes the first two characters as the drive, so "C:\ProgramData" gives "C:";
                // Math.Min keeps Substring in range when the path is shorter than two characters.
                string driveName = commonAppDataPath.Substring(0, Math.Min(2, commonAppDataPath.Length)); // Get drive letter (e.g., "C:")
                ulong available = Tvt.Util.DiskUtilities.AvailableDiskSpaceByAPI(driveName);

                // The comparison is strict, so free space exactly equal to the total passes.
                if (available < required)
                {
                    LogUtil.Logger.Info($"Not enough disk space. Required: {required} bytes, Available: {available} bytes. Canceling installation and throwing NotEnoughDiskSpace.");
                    // Marks every requested id, including ones not found in AvailableupdateList.
                    // The per-id catch keeps one failing database call from stopping the rest.
                    foreach (var id in updatelist ?? Array.Empty<string>())
                    {
                        try
                        {
                            Tvsu.Engine.UpateTaskListDataBase.Instance.CacheMetricData(id, "0", "0", "false", "Insufficient disk space");
                            Tvsu.Engine.UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(id, Tvsu.Engine.UpdateTaskStatus.NOT_ENOUGH_DISKSPACE, false);
                        }
                        catch { }
                    }
                    // Thrown only after the statuses are recorded, so callers that catch it
                    // already find NOT_ENOUGH_DISKSPACE on each task.
                    throw new Tvt.FileDownloader.NotEnoughDiskSpace();
                }
            }
            catch (Tvt.FileDownloader.NotEnoughDiskSpace)
            {
                // Rethrown here so the catch-all below cannot swallow the disk-space signal.
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while checking total disk space before download: {ex.Message}");
                // Do not block downloads due to unexpected exceptions in pre-check
            }
        }

        public TriggerType GetTriggerType()
        {
            return _triggerType;
        }

        public bool NoReboot { get; set; }

        /// <summary>
        /// Starts the suspend/resume message pump, builds each collaborator, then runs the
        /// plugin-migration search-and-install. Any failure is rethrown as a plain Exception whose
        /// text carries the original message.
        /// </summary>
        public SystemUpdateAgent()
        {
            try
            {
                // The suspend and resume handlers are registered before any other collaborator is
                // created.
                messagePumpManager.StartMessagePump(
                  new OnSystemSuspendDelegate(HandleSuspendEvent),
                  new OnSystemResumeDelegate(HandleResumeEvent));
                _DeferUpdatesAgent = CreateDeferAgent();
                _ScheduleUpdateAgent = CreateScheduleAgent();
                _ScheduleUpdateXMLReader = CreateScheduleXMLReader();
                _ScheduleUpdateActiveHours = CreateScheduleUpdateActiveHours();
                _ADPolicyAgentWrapper = CreateADPolicyAgentWrapper();
                _IgnoredDriverStore = new DriverUpdateFilters.IgnoredDriverFileStore(_IgnoredDriversJsonPath);
                // Runs last, after every readonly collaborator has been assigned.
                CheckAndRunSearchAndInstall_FromPluginMigration();
            }
            catch (Exception ex)
            {
                throw new Exception("Exception while creating an System Update Agent. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Launches a UWP application by its family name
        /// </summary>
        /// <param name="familyName">family name of the application to launch</param>
        /// <returns></returns>
        public bool LaunchUwp(string familyName)
        {
            LogUtil.Logger.Info("Launch application:" + familyName);
            // pid stays 0 when the app is not installed or activation throws, which makes the
            // method return false.
            uint pid = 0;
            try
            {
                var packageLocator = new Tvt.DataTypes.PackageLocator();
                if (packageLocator.IsUWPInstalled(familyName))
                {
                    LogUtil.Logger.Info(familyName + " is installed, trying to launch with appUserModelId: " + familyName + "!App");

                    // Activation runs inside the ImpersonateHelper scope. The helper is disposed
                    // when the using block ends, even if activation throws.
                    using (var _impersonateHelper = new ImpersonateHelper(disable: false))
                    {
                        ApplicationActivationHelper.ActivateApplication(familyName + "!App", String.Empty, ActivateOptions.DesignMode, out pid);
                    }

                }
                else
                {
                    LogUtil.Logger.Info(familyName + " not installed");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while trying to launch application. " + ex.Message);
            }
            return (pid != 0);
        }

        /// <summary>
        /// An optional JSON payload can start a background download of the supported-docs file. The
        /// method then refreshes USB device info and fills the response only when all three dock
        /// fields are present; otherwise it returns the response empty.
        /// </summary>
        public GarneVel.SystemUpdateAddin.PayloadTypes.DockInfoResponse GetDockInfo(string payload = "")
        {
            if (!String.IsNullOrEmpty(payload)) 
            {
                dynamic paramsjson = JsonConvert.DeserializeObject(payload);
                bool isDownloadFile = false;
                try
                {
                    // If DownloadFile is absent, the dynamic lookup yields null and the bool cast
                    // throws. That is caught and logged, so only a payload like
                    // {"DownloadFile":true} starts the download.
                    isDownloadFile = (bool)paramsjson?.DownloadFile;
                }
                catch(Exception ex)
                {
                    LogUtil.Logger.Warn("The Downloadfile parameter got an exception: " + ex.Message);
                }

                if (isDownloadFile)
                {
                    // Not awaited, so the dock details below are read while the download may still
                    // be running.
                    Task.Run(()=>
                    { 
                        Tvsu.Util.USBDevInfo.DownloadSupportedDocsJsonFile();
                    });
                }
            }

            LogUtil.Logger.Info("Starting get dock info");
            var response = new GarneVel.SystemUpdateAddin.PayloadTypes.DockInfoResponse();

            // Refresh has to run before the singleton's ProductName, MachineType and FWVersion are
            // read.
            bool getDeviceInfoSuccessful = Tvsu.Util.USBDevInfo.Instance.Refresh();
            LogUtil.Logger.Info("Dock found : " + getDeviceInfoSuccessful);
            if (getDeviceInfoSuccessful)
            {
                // A successful Refresh with any of the three fields empty still returns an empty
                // response.
                if (!DockFoundIsValid())
                {
                    return response;
                }
                response.ProductName = Tvsu.Util.USBDevInfo.Instance.ProductName;
                response.MachineType = Tvsu.Util.USBDevInfo.Instance.MachineType;
                response.FirmwareVersion = Tvsu.Util.USBDevInfo.Instance.FWVersion;
            }
            return response;
        }
        private bool DockFoundIsValid()
        {
            return !String.IsNullOrEmpty(Tvsu.Util.USBDevInfo.Instance.ProductName) &&
                !String.IsNullOrEmpty(Tvsu.Util.USBDevInfo.Instance.MachineType) &&
                !String.IsNullOrEmpty(Tvsu.Util.USBDevInfo.Instance.FWVersion);
        }

        /// <summary>
        /// Reads the user's metrics value from HKCU. "1" sets MetricsEnabled to YES and "0" sets it
        /// to NO. Any other value, a missing key or an exception leaves MetricsEnabled unchanged
        /// and is logged.
        /// </summary>
        public void SetMetricsPreference()
        {
            string MetricsValue = string.Empty;
            try
            {
                SystemContextRegistrySystem systemRegistry = new SystemContextRegistrySystem();
                RegistryContainer container = systemRegistry.LoadContainer(@"HKEY_CURRENT_USER\SOFTWARE\Evritra\Metrics");
                if (container != null)
                {
                    IContainerValue myValue = container.GetValue("com.evritra.companion");
                    if (myValue != null)
                    {
                        MetricsValue = myValue.GetValueAsString();
                        if ("1" == MetricsValue)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.YES.ToString();
                        }
                        else if ("0" == MetricsValue)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.NO.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception SetMetricsPreference {ex.Message}");
            }
            
            // An empty or null value here covers a missing container, a missing value and an
            // exception raised before the read.
            if (string.Empty == MetricsValue || MetricsValue == null)
            {
                LogUtil.Logger.Info($"Unable to get metrics setting");
            }
            LogUtil.Logger.Info($"MetricsEnabled is {EnvironmentManager.Instance.MetricsEnabled}");
        }

        /// <summary>
        /// Deletes each requested item from the history recorder in order, then returns the history
        /// as it stands afterwards.
        /// </summary>
        internal UpdateHistory DeleteUpdateHistoryItems(DeleteHistoryItemsRequest requestXml)
        {
            foreach (var item in requestXml.HistoryItems)
            {
                Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.Delete(item);
            }

            return GetUpdateRecord();
        }

        internal UpdateHistory InsertUpdateHistoryItems(InsertHistoryItemsRequest requestXml)
        {
            Dictionary<string, Update> pluginListDictionary = new Dictionary<string, Update>();
            Dictionary<Update, string> excludeUpdateDictionary = new Dictionary<Update, string>();
            // Loads the plugin database into both dictionaries. Only the package-id lookup is used
            // below.
            Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref pluginListDictionary, ref excludeUpdateDictionary);
            var updateHistoryManager = new UpdateHistoryManager();

            foreach (dynamic item in requestXml.HistoryItems)
            {
                var pkg = (string)item.packageID;
                var result = (string)item.installationStatus;

                // Items whose packageID is not in the plugin database are skipped without a log
                // entry.
                if (pluginListDictionary.ContainsKey(pkg))
                {
                    var update = pluginListDictionary[pkg];
                    UpdateStatus status;
                    string saveStatus;
                    // Maps the request's result text to a status and a saved label. For example
                    // "InstallFailed" gives INSTALL_FAILED, and an unrecognised value such as
                    // "Failed" falls to NOT_INSTALLED and "NotInstalled".
                    switch (result)
                    {
                        case "Success":
                            status = UpdateStatus.INSTALL_SUCCESSFUL;
                            saveStatus = "InstallSuccess";
                            break;
                        case "InstallFailed":
                            status = UpdateStatus.INSTALL_FAILED;
                            saveStatus = "InstallFailed";
                            break;
                        case "Canceled":
                            status = UpdateStatus.CANCELED;
                            saveStatus = "Canceled";
                            break;
                        case "DownloadFailed":
                            status = UpdateStatus.DOWNLOAD_FAILED;
                            saveStatus = "DownloadFailed";
                            break;
                        default:
                            status = UpdateStatus.NOT_INSTALLED;
                            saveStatus = "NotInstalled";
                            break;
                    }

                    // Stamps the current local time in ticks before the history save and the
                    // DataBase updates below run.
                    update.InstallDate = DateTime.Now.Ticks;
                    updateHistoryManager.SaveUpdateHistory(update, saveStatus, "Status: " + status);
                    UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, status);
                    DataBase.Instance.ChangeInstallDate(update, false);
                    DataBase.Instance.ChangeStatus(update, status);

                    updateHistoryManager.SaveUpdateHistory(update, saveStatus, "Status: " + status);

                    // The history is exported to WMI only when the environment check reports the
                    // commercial edition installed.
                    if (Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled())
                    {
                        updateHistoryManager.ExportUpdateHistoryToWmi();
                    }

                    LogUtil.Logger.Info($"Saving update in History and WMI. Update: {update.Title}, Status {update.Status} ");
                }
            }

            return GetUpdateRecord();
        }

        /// <summary>
        /// Returns a fixed list in which Set-Proxy, Set-UNCCredential and Get-UpdateParameters are
        /// reported as "false" and every other command as "true".
        /// </summary>
        public CapabilityResponse GetCapabilities()
        {
            var capabilities = new Capability[] {new Capability(){Key = "Get-AvailableUpdates", Keyvalue = "true"},
                                new Capability(){Key = "Do-DownloadAndInstallUpdates", Keyvalue = "true"},
                                new Capability(){Key = "Do-ControlUpdateProgress", Keyvalue = "true"},
                                new Capability(){Key = "Set-Proxy", Keyvalue = "false"},
                                new Capability(){Key = "Set-UNCCredential", Keyvalue = "false"},
                                new Capability(){Key = "Get-CriticalUpdateNumber", Keyvalue = "true"},
                                new Capability(){Key = "Get-UpdateSchedule", Keyvalue = "true"},
                                new Capability(){Key = "Set-UpdateSchedule", Keyvalue = "true"},
                                new Capability(){Key = "Get-UpdateParameters", Keyvalue = "false"},
                                new Capability(){Key = "Get-UpdateHistory", Keyvalue = "true"},
                                new Capability(){Key = "Get-MostRecentUpdateInfo", Keyvalue = "true"},
                                new Capability(){Key = "Do-ExitWindows", Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameSetIgnoredUpdates, Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameGetIgnoredUpdates, Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameDoUnloadPlugin, Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameCommonDownloadAndInstall, Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameDeleteHisotryItems, Keyvalue = "true"},
                                new Capability(){Key = ContractConstants.Get.CommandNameInsertHistoryItems, Keyvalue = "true"},

            };

            return new CapabilityResponse() { CapabilityList = capabilities };
        }

        /// <summary>
        /// Reports Success for any non-null request and does nothing else with it. A null request
        /// returns the response with Status as the constructor left it.
        /// </summary>
        public SetProxyResponse SystemUpdate_SetProxy(SetProxyRequest requestXml)
        {
            var response = new SetProxyResponse();

            try
            {
                if (requestXml != null)
                {
                    response.Status = Result.Success.ToString();
                }
            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                LogUtil.Logger.Info($"Exception while handling Set-Proxy contract request.\r\n{requestXml}\r\n exception info:{ex.ToString()}");
            }

            return response;
        }

        /// <summary>
        /// Follows the same pattern as SystemUpdate_SetProxy: Success for a non-null request,
        /// Failure only if an exception is raised.
        /// </summary>
        public SetUNCCredentialResponse SetUNCCredential(SetUNCCredentialRequest requestXml)
        {
            var response = new SetUNCCredentialResponse();

            try
            {
                if (requestXml != null)
                {
                    response.Status = Result.Success.ToString();
                }
            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                LogUtil.Logger.Info($"Exception while handling Set-UNCCredential contract request.\r\n{requestXml}\r\n exception info:{ex.ToString()}");
            }

            return response;
        }
    }
}
