/*
 * Builds the key/value capability lists for a heartbeat metrics report. Machine data comes from
 * SMBIOS and the OS, toolbar and widget install state from files, registry keys and processes, and
 * add-in versions from device tags. Three service contracts are queried as JSON requests over one
 * shared static RPC client. When a contract answers that the service is not available, the method
 * records it through UpdateCancelLabel and returns null. ThinkBatteryInformation instead writes
 * battery charge-threshold entries into the static _settingsDictionary.
 */
using HeartbeatMetrics.Model.Power;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using DeviceSettingsHeartbeatAddin.Model.BatteryMgmt;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using Microsoft.Win32;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Reply envelope of an RPC call; the metrics getters read only ErrorCode and Payload,
        /// where Payload is itself a JSON string that is deserialized again.
        /// </summary>
        [JsonObject("response")]
        public sealed class Response : Serialization<Response>
        {
            [JsonProperty("type")]
            public ResponseType Type { get; set; }

            [Obsolete("Percentage is deprecated, Only for SUPlugin in the time being.")]
            [JsonProperty("percentage")]
            public int Percentage { get; set; }

            [JsonProperty("errorcode")]
            public int ErrorCode { get; set; }

            [JsonProperty("errordesc")]
            public string ErrorDesc { get; set; }

            [JsonProperty("payload")]
            public string Payload { get; set; }
        }

        /// <summary>
        /// Without a string enum converter, Newtonsoft writes these as integers, Result as 0 and
        /// Progress as 1.
        /// </summary>
        public enum ResponseType
        {
            Result,
            Progress
        }


        /// <summary>
        /// Self-referencing generic base: T is the derived type, so Response.FromJson returns a
        /// Response and ToJson serializes the runtime instance with its JsonProperty names.
        /// </summary>
        public abstract class Serialization<T>
        {
            public static T FromJson(string jsonPayload) => JsonConvert.DeserializeObject<T>(jsonPayload);

            public string ToJson() => JsonConvert.SerializeObject(this);

            /// <summary>
            /// Same output as ToJson but with indented formatting; the method name is kept as
            /// written.
            /// </summary>
            [ExcludeFromCodeCoverage]
            public string ToIntentedJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
        }


        /// <summary>
        /// Outgoing RPC message; contract plus command select the handler, and Payload stays null
        /// in every request built in this file.
        /// </summary>
        [JsonObject("request")]
        public sealed class Request : Serialization<Request>
        {
            [JsonProperty("contract")]
            public string Contract { get; set; }

            [JsonProperty("command")]
            public string Command { get; set; }

            [JsonProperty("payload")]
            public string Payload { get; set; }
        }

        /// <summary>
        /// Wrapper for a JSON object holding a "settingList" array of integer-valued settings.
        /// </summary>
        public sealed class SettingList : Serialization<SettingList>
        {
            [JsonProperty("settingList")]
            public List<Setting> SettingListItem { get; set; }
        }


        /// <summary>
        /// Same "settingList" JSON shape as SettingList, but each value is read as a string instead
        /// of an int.
        /// </summary>
        public sealed class SRSettingList : Serialization<SRSettingList>
        {
            [JsonProperty("settingList")]
            public List<SRSetting> SettingListItem { get; set; }
        }

        /// <summary>
        /// The value must be a JSON number; SRSetting is the string-valued counterpart under the
        /// same keys.
        /// </summary>
        public sealed class Setting : Serialization<Setting>
        {
            [JsonProperty("key")]
            public string Key { get; set; }

            [JsonProperty("value")]
            public int Value { get; set; }
        }

        public sealed class SRSetting : Serialization<SRSetting>
        {
            [JsonProperty("key")]
            public string Key { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// Running state is carried as a string, not a bool, so callers compare text.
        /// </summary>
        public sealed class BatteryWidgetHostStatusResponse : Serialization<BatteryWidgetHostStatusResponse>
        {
            [JsonProperty("IsRunning")]
            public string IsRunning { get; set; }
        }

        /// <summary>
        /// Doubled braces are literal braces in string.Format, so {0} becomes the array body, e.g.
        /// {"settings_list": [ ... ]}.
        /// </summary>
        static string _SettingsStatesFormat = "{{\"settings_list\": [{0}]}}";
        /// <summary>
        /// Each formatted entry ends with a comma, e.g. name "A" and value "On" give
        /// {"name":"A","value":"On"}, so a joined list ends with a trailing comma before the
        /// closing bracket.
        /// </summary>
        static string _SettingsFormat = "{{\"name\":\"{0}\",\"value\":\"{1}\"}},";
        /// <summary>
        /// Static and shared across calls; ThinkBatteryInformation adds charge-threshold keys here
        /// with Add, which throws on a key already present.
        /// </summary>
        static Dictionary<string, string> _settingsDictionary = new Dictionary<string, string>();
        static Dictionary<string, string> _baiyingSettingsDic = new Dictionary<string, string>();
        static Dictionary<string, string> _seSettingsDictionary = new Dictionary<string, string>();
        static Dictionary<string, string> _smartFeatureDictionary = new Dictionary<string, string>();
        static Dictionary<string, string> _batteryBigDataDictionary = new Dictionary<string, string>();
        /// <summary>
        /// One client instance, created at type initialization, serves the ECM, privacy protection
        /// and zero-touch queries below.
        /// </summary>
        static GarneVel.RpcClient _rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        private static CancellationTokenSource _CancelTokenSrc = null;
        // Set When service claim GetMetrics cancel in case of InComp, NotAvailable in RPC level
        private static int _cancelCollectionTaskLabel = 0;

        private static object _MetricsLock = new object();
        private static bool isThink = false;
        private static bool isSMode = false;
        private static bool isARM = false;

        private static bool _bSendVanMetrics = false;
        private static bool _bSendBaiyingMetrics = false;


        /// <summary>
        /// Returns exactly four entries: BIOS version, MTM, family and an OS label.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetMachineInfoMetrics()
        {
            ISmbInfo SmbInfo = Device.Smbios;
            IWindowsInfo IwindowsInfo = Device.Os;

            string OSVersion = null;
            // S mode is tested first, so an S-mode Windows 11 device reports "SMode"; a SKU other
            // than win10 or win11 leaves the value null.
            if (IwindowsInfo.IsSMode)
            {
                OSVersion = "SMode";
            }
            else if (IwindowsInfo.OsSku.ToLower().Equals("win11"))
            {
                OSVersion = "Win11";
            }
            else if (IwindowsInfo.OsSku.ToLower().Equals("win10"))
            {
                OSVersion = "Win10";
            }

            List<HeartbeatMetrics.Model.Power.Capability> intentList = new List<HeartbeatMetrics.Model.Power.Capability>
            {
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "BiosVersion", Value = SmbInfo.BiosVersion
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "MTM", Value = SmbInfo.Mtm
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "FamilyName", Value = SmbInfo.Family
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "CurrentOSVersion", Value = OSVersion
                }
            };

            return intentList;
        }

        /// <summary>
        /// Returns four fixed entries, plus one when the brand is Vantage and two more when the
        /// toolbar CLSID is not registered, so four to seven in all.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetToolbarInfoMetrics()
        {
            bool isQuickSettingExeInstalled = false;
            bool needRebootToCompleteInstallation = false;
            bool isToolbarCompletelyInstalled = false;
            // The three flags start false and are set by the call; on its failure all stay false.
            GetToolbarInstallStatus(ref isQuickSettingExeInstalled, ref isToolbarCompletelyInstalled, ref needRebootToCompleteInstallation);

            List<HeartbeatMetrics.Model.Power.Capability> capaList1 = new List<HeartbeatMetrics.Model.Power.Capability>
            {
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsIdeaNotebookAddinInstalled", Value = IsIdeaNotebookAddinInstalled().ToString()
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsQuickSettingExeInstalled", Value = isQuickSettingExeInstalled.ToString()
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsToolbarCompletelyInstalled", Value = isToolbarCompletelyInstalled.ToString()
                },
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "NeedRebootToCompleteInstallation", Value = needRebootToCompleteInstallation.ToString()
                }
            };

            // The PowerMgr process check is reported only for Vantage-branded devices.
            if (Device.Smbios.Brand == BrandType.Vantage)
            {
                capaList1.Add(new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsPowerNBatteryDriverRunning",
                    Value = IsPowerNBatteryDriverRunning().ToString()
                });
            }

            // PC Manager conflict and commercial Vantage presence are reported only when the
            // toolbar COM class key is missing.
            if (!IsToolbarAddinRegistered())
            {
                capaList1.Add(new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsPCManagerInstalled",
                    Value = IsConflictWithPCManager().ToString()
                });

                capaList1.Add(new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsCommercialVantageInstalled",
                    Value = IsCommercialVantageInstalled().ToString()
                });
            }

            return capaList1;
        }

        /// <summary>
        /// The settings widget entry is added only when the battery widget manifest exists, so the
        /// list has one or two entries; each IsBatteryWidgetAddinInstalled call checks the file
        /// again.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetBatteryWidgetInfoMetrics()
        {
            List<HeartbeatMetrics.Model.Power.Capability> capaList = new List<HeartbeatMetrics.Model.Power.Capability>
            {
                new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsBatteryWidgetAddinInstalled", Value = IsBatteryWidgetAddinInstalled().ToString()
                },
            };

            if (IsBatteryWidgetAddinInstalled())
            {
                capaList.Add(new HeartbeatMetrics.Model.Power.Capability()
                {
                    Key = "IsSettingsWidgetAddinInstalled", Value = IsSettingsWidgetAddinInstalled().ToString()
                });
            }

            return capaList;
        }

        /// <summary>
        /// Asks the vision protection contract for its capability metrics; returns null on a null
        /// response, on a not-available error code or on a null payload.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetECMMetrics()
        {
            Request req = new Request()
            {
                Contract = "SystemManagement.VisionProtection",
                Command = "Get-CapabilityMetrics"
            };

            // The two nulls are the callback arguments of MakeRequest; the call returns the raw
            // JSON reply string.
            var response = _rpcClient.MakeRequest(req.ToJson(), null, null);
            LogUtil.Logger.Info($"Response for [{req.Contract}]: [{req.Command}]{Environment.NewLine}request:{Environment.NewLine}{req.Payload}response:{Environment.NewLine}{response}{Environment.NewLine}");

            if (response != null)
            {
                // The error code is checked before the payload so a not-available reply records
                // the cancel label and skips deserialization.
                var errCode = Response.FromJson(response).ErrorCode;
                if (IsServiceRPCNotAavailable(errCode))
                {
                    UpdateCancelLabel(errCode, "GetECMMetrics");
                    return null;
                }

                // The reply is parsed a second time here; Payload holds nested JSON with a
                // capability list.
                var payload = Response.FromJson(response).Payload;
                if (payload != null)
                {
                    // A payload of JSON null deserializes to null, which the ?. turns into a null
                    // result.
                    var capabilityList = JsonConvert.DeserializeObject<MetricsCapabilityList>(payload);
                    return capabilityList?.CapabilityList;
                }
            }

            return null;
        }

        /// <summary>
        /// Same request, check and parse sequence as GetECMMetrics, aimed at the privacy protection
        /// contract and labelled with this method's name on a not-available error.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetPrivacyProtectionMetrics()
        {
            Request req = new Request()
            {
                Contract = "SystemManagement.PrivacyProtection",
                Command = "Get-CapabilityMetrics"
            };

            var response = _rpcClient.MakeRequest(req.ToJson(), null, null);
            LogUtil.Logger.Info($"Response for [{req.Contract}]: [{req.Command}]{Environment.NewLine}request:{Environment.NewLine}{req.Payload}response:{Environment.NewLine}{response}{Environment.NewLine}");

            if (response != null)
            {
                var errCode = Response.FromJson(response).ErrorCode;
                if (IsServiceRPCNotAavailable(errCode))
                {
                    UpdateCancelLabel(errCode, "GetPrivacyProtectionMetrics");
                    return null;
                }

                var payload = Response.FromJson(response).Payload;
                if (payload != null)
                {
                    var capabilityList = JsonConvert.DeserializeObject<MetricsCapabilityList>(payload);
                    return capabilityList?.CapabilityList;
                }
            }

            return null;
        }

        /// <summary>
        /// Same request, check and parse sequence as GetECMMetrics, aimed at the zero-touch
        /// contract.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetCVDSPZeroTouchMetrics()
        {
            Request req = new Request()
            {
                Contract = "SystemManagement.ZeroTouch",
                Command = "Get-CapabilityMetrics"
            };

            var response = _rpcClient.MakeRequest(req.ToJson(), null, null);
            LogUtil.Logger.Info($"Response for [{req.Contract}]: [{req.Command}]{Environment.NewLine}request:{Environment.NewLine}{req.Payload}response:{Environment.NewLine}{response}{Environment.NewLine}");

            if (response != null)
            {
                var errCode = Response.FromJson(response).ErrorCode;
                if (IsServiceRPCNotAavailable(errCode))
                {
                    UpdateCancelLabel(errCode, "GetCVDSPZeroTouchMetrics");
                    return null;
                }

                var payload = Response.FromJson(response).Payload;
                if (payload != null)
                {
                    var capabilityList = JsonConvert.DeserializeObject<MetricsCapabilityList>(payload);
                    return capabilityList?.CapabilityList;
                }
            }

            return null;
        }


        /// <summary>
        /// Returns the two-letter ISO code of the first specific culture whose region English name
        /// contains the current region's English name; for a current region "China" a match gives
        /// "CN".
        /// </summary>
        static string GetRegionCodeOfHomeGeographic()
        {
            // Each specific culture is mapped to its RegionInfo by LCID; the sequence is lazy and
            // is enumerated only by FirstOrDefault.
            var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(x => new RegionInfo(x.LCID));
            var currentRegion = RegionInfo.CurrentRegion.EnglishName;
            RegionInfo matchedRegion = cultures.FirstOrDefault(region => region.EnglishName.Contains(currentRegion));

            // ISO country code
            var code = matchedRegion.TwoLetterISORegionName;
            return code;
        }


        /// <summary>
        /// A conflict is reported only when all three hold: the PcManager key exists, the region
        /// code is "cn", and the brand is YOGA or Evritra.
        /// </summary>
        private static bool IsConflictWithPCManager()
        {
            bool pcManagerInstalled = false;
            bool isGeographyChina = false;
            bool isConsumerDevice = false;

            try
            {
                // The path already names WOW6432Node and is opened in the 32-bit registry view;
                // only the presence of the key is tested, not any value.
                var subKey = "SOFTWARE\\WOW6432Node\\Evritra\\PcManager";
                using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))                  
                using (var key = rootKey.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        pcManagerInstalled = true;
                    }
                }
                // The region comparison ignores case, so "CN" returned by the region lookup
                // matches "cn".
                var geoCountry = GetRegionCodeOfHomeGeographic();
                isGeographyChina = EqualOrdinalIgnoreCase(geoCountry, "cn");

                BrandType brand = Device.Smbios.Brand;
                isConsumerDevice = brand == BrandType.YOGA || brand == BrandType.Evritra; // Only Consumer machine
            }
            catch (Exception)
            {
                // Any exception in the registry, region or brand lookups clears all three flags,
                // so the result becomes false.
                LogUtil.Logger.Error("Check conflict with PC Manager fail, set as no conflict by default.");
                pcManagerInstalled = false;
                isGeographyChina = false;
                isConsumerDevice = false;
            }

            return pcManagerInstalled && isGeographyChina && isConsumerDevice;
        }


        /// <summary>
        /// Presence is decided by the installed package family name of the enterprise settings app.
        /// </summary>
        private static bool IsCommercialVantageInstalled()
        {
            return InstallationChecker.IsPackageInstalled(InstallationChecker.SettingsForEnterpriseFamiliyName);
        }


        /// <summary>
        /// True when the CLSID key can be opened read-only under HKEY_CLASSES_ROOT; no value under
        /// it is read.
        /// </summary>
        private static bool IsToolbarAddinRegistered()
        {
            bool bInstalled = false;
            string registryKeyPath = "CLSID\\\\{E303DE81-073F-438A-B0D3-11C27526F607}";
            using (var key = Registry.ClassesRoot.OpenSubKey(registryKeyPath, false))
            {
                if (key != null)
                {
                    bInstalled = true;
                }
            }

            return bInstalled;
        }


        /// <summary>
        /// An add-in counts as installed when its manifest file exists, for example
        /// %ProgramData%\Evritra\Vantage\Addins\BatteryWidgetAddin\AddinManifest.xml. The add-in's
        /// other files are not checked.
        /// </summary>
        private static bool IsAddinInstalled(string addinName)
        {
            bool bInstalled = false;

            string xmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); 
            xmlPath += "\\Evritra\\Vantage\\Addins\\" + addinName + "\\AddinManifest.xml";
            if (File.Exists(xmlPath))
            {
                bInstalled = true;
            }

            return bInstalled;
        }
        

        private static bool IsIdeaNotebookAddinInstalled()
        {
            return IsAddinInstalled("IdeaNotebookAddin");
        }

        private static bool IsBatteryWidgetAddinInstalled()
        {
            return IsAddinInstalled("BatteryWidgetAddin");
        }

        private static bool IsSettingsWidgetAddinInstalled()
        {
            return IsAddinInstalled("SettingsWidgetAddin");
        }

        /// <summary>
        /// The process name is given without the .exe extension; any running instance makes the
        /// result true.
        /// </summary>
        private static bool IsPowerNBatteryDriverRunning()
        {
            var processes = Process.GetProcessesByName("PowerMgr");
            if (processes == null)
                return false;

            return processes.Length!=0;
        }

        /// <summary>
        /// Reads the active toolbar version from device tags; returns an empty string when no tag
        /// matches or the lookup throws.
        /// </summary>
        private static string GetToolbarCurActiveVersion()
        {
            string strVerionActive = string.Empty;
            try
            {
                var deviceTags = Device.Tag.DeviceTags;
                if (deviceTags.Count > 0)
                {
                    var tagName1 = "EvritraBatteryGaugeAddin";
                    var tagName2 = "InstalledAddin_EvritraBatteryGaugeAddin";
                    // The unprefixed tag wins over the InstalledAddin_ tag when both exist.
                    if (deviceTags.ContainsKey(tagName1))
                    {
                        strVerionActive = deviceTags[tagName1];
                    }
                    else if (deviceTags.ContainsKey(tagName2))
                    {
                        strVerionActive = deviceTags[tagName2];
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("GetToolbarCurActiveVersion fail");
                strVerionActive = string.Empty;
            }

            return strVerionActive;
        }

        /// <summary>
        /// True only when more than one version folder was counted, an active version is known, it
        /// differs from the newest folder's version, and the active folder lacks either of the two
        /// executables; e.g. active "1.2.0", newest "1.3.0" and no QuickSettingEx.exe under 1.2.0
        /// gives true.
        /// </summary>
        private static bool NeedRebootToInstallToolbar(int nVersionFolderCount, string strVerionDest)
        {
            bool ret = false;

            string strVerionActive = GetToolbarCurActiveVersion();
            // An empty active version or a single counted folder means nothing older is left to
            // replace, so false is returned without touching the file system.
            if (nVersionFolderCount > 1 && strVerionActive != string.Empty)
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string strDirActive = folderPath + "\\Evritra\\Vantage\\Addins\\EvritraBatteryGaugeAddin\\" + strVerionActive;
                string strQuickSettingExe = strDirActive + "\\QuickSettingEx.exe" ;
                string strBLNotificationExe = strDirActive + "\\ShowBatteryLowToastNotification.exe";
                
                // "Addins\\EvritraBatteryGaugeAddin\\" + strVerionActive is not latest version
                // "Addins\\EvritraBatteryGaugeAddin\\" + strVerionActive cann't find QuickSettingEx.exe or ShowBatteryLowToastNotification.exe
                ret = strVerionActive != strVerionDest 
                    && (File.Exists(strQuickSettingExe) == false || File.Exists(strBLNotificationExe) == false) 
                    ;
            }

            return ret;
        }

        // Get the path and version of the last folder in the Addins folder
        private static bool GetToolbarDirInfo(ref string strDirDest, ref string strVerionDest, ref int nVersionFolderCount)
        {
            // Get the path and version of the last folder in the Addins folder
            try
            {
                // The ref outputs are reset first so a failure leaves them empty; on success
                // strDirDest is the newest version folder and strVerionDest its version text.
                strDirDest = string.Empty;
                strVerionDest = string.Empty;
                nVersionFolderCount = 0;

                string strFolder = string.Empty;
                Version latestVersion = null;
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string strToolbarParentDir = folderPath + "\\Evritra\\Vantage\\Addins\\EvritraBatteryGaugeAddin";
                if (Directory.Exists(strToolbarParentDir))
                {
                    DirectoryInfo d = new DirectoryInfo(strToolbarParentDir);

                    //foreach dir
                    var dirs = d.GetDirectories();
                    foreach (DirectoryInfo childDir in dirs)
                    {
                        string strChildDir = childDir.Name;
                        // Directory names are parsed as versions, e.g. "1.3.0"; a name that is not
                        // a version makes the constructor throw, sending control to the catch,
                        // which clears all outputs.
                        if (!string.IsNullOrWhiteSpace(strChildDir) && strChildDir!= "." && strChildDir!= "..")
                        {
                            strFolder = childDir.FullName;
                            Version vFolderVersion = new Version(strChildDir);
                            // The counter rises only when a folder beats the newest seen so far,
                            // so it counts new maxima in enumeration order: folders 1.0, 2.0, 1.5
                            // in that order give 2.
                            if (latestVersion == null || latestVersion < vFolderVersion)
                            {
                                latestVersion = vFolderVersion;
                                strDirDest = strFolder;
                                ++nVersionFolderCount;
                            }
                        }
                    }
                }

                if (strDirDest == string.Empty)
                {
                    strDirDest = strFolder;
                }
                // Version.ToString keeps the parsed component count, so folder "1.3.0" yields
                // "1.3.0" for the string comparison in NeedRebootToInstallToolbar.
                strVerionDest = latestVersion?.ToString() ?? "";

                return true;
            }
            catch (Exception)
            {
                // Logs whatever the outputs held when the exception hit, before they are cleared.
                LogUtil.Logger.Error(string.Format("GetToolbarDirInfo fail, strDirDest: {0}, strVerionDest: {1}, nVersionFolderCount: {2}",
                    strDirDest, strVerionDest, nVersionFolderCount));
                strDirDest = string.Empty;
                strVerionDest = string.Empty;
                nVersionFolderCount = 0;
            }

            return false;
        }

        /// <summary>
        /// Sequence: locate the newest version folder, check the manifest and files inside that
        /// folder, then decide on a reboot using the folder count and newest version.
        /// </summary>
        private static bool GetToolbarInstallStatus(ref bool isQuickSettingExeInstalled, ref bool isToolbarCompletelyInstalled, ref bool needRebootToCompleteInstallation)
        {
            try
            {
                // Get the path and version of the last folder in the Addins folder
                string strDirDest = string.Empty;
                string strVerionDest = string.Empty;
                int nVersionFolderCount = 0;
                // Its boolean result is not checked; on failure strDirDest is empty, so the file
                // paths below become bare root-relative names.
                GetToolbarDirInfo(ref strDirDest, ref strVerionDest, ref nVersionFolderCount);

                // Check whether the emerging toolbar function is installed
                bool IsToolbarAddinInstalled = IsAddinInstalled("EvritraBatteryGaugeAddin");
                string strQuickSettingExe = strDirDest + "\\QuickSettingEx.exe";
                // The executable counts only when the toolbar's AddinManifest.xml also exists.
                isQuickSettingExeInstalled = IsToolbarAddinInstalled && File.Exists(strQuickSettingExe);

                // Check whether the emerging toolbar function isn't installed completely
                string strToolbarDll = strDirDest + "\\EvritraBatteryGaugeAddin.dll";
                string strX64Dll = strDirDest + "\\x64\\EvritraBatteryGaugePackage.dll";
                string strQSHelperExe = strDirDest + "\\x64\\QSHelper.exe";

                string strBLSetting = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage\\AddinData\\EvritraBatteryGaugeAddin";
                // Complete means manifest, AddinData folder, QuickSettingEx.exe, the add-in DLL
                // and both x64 files all exist; otherwise the flag keeps the caller's value.
                if (IsToolbarAddinInstalled && Directory.Exists(strBLSetting) && File.Exists(strQuickSettingExe) && File.Exists(strToolbarDll) && File.Exists(strX64Dll) && File.Exists(strQSHelperExe))
                    isToolbarCompletelyInstalled = true;

                // Check whether have to reboot to finish upgrade
                needRebootToCompleteInstallation = NeedRebootToInstallToolbar(nVersionFolderCount, strVerionDest);
                // The reboot flag is computed last because it needs the folder count and version
                // set by GetToolbarDirInfo.
                return true;
            }
            catch (Exception)
            {
                // Any exception clears all three flags, including one already set to true.
                LogUtil.Logger.Error("GetToolbarInstallStatus fail");
                isQuickSettingExeInstalled = false;
                isToolbarCompletelyInstalled = false;
                needRebootToCompleteInstallation = false;
            }

            return false;
        }

        /// <summary>
        /// Adds an entry only when the device tag "InstalledAddin_&lt;name&gt;" exists, e.g. a tag
        /// InstalledAddin_IdeaNotebookAddin holding "1.0.2" gives key IdeaNotebookAddinVersion with
        /// value "1.0.2".
        /// </summary>
        private static void GetAddinVersion(string addinName, ref List<HeartbeatMetrics.Model.Power.Capability> capaList)
        {
            // Get addin version from devicetags
            var deviceTags = Device.Tag.DeviceTags;
            if (deviceTags.Count > 0)
            {//InstalledAddin_IdeaNotebookAddin
                var tagName = "InstalledAddin_" + addinName;
                if (deviceTags.ContainsKey(tagName))
                {
                    var addinVersion = deviceTags[tagName];
                    capaList.Add(new HeartbeatMetrics.Model.Power.Capability()
                    {
                        Key = addinName + "Version", Value = addinVersion
                    });
                }
            }
        }

        /// <summary>
        /// Yields zero to five entries, in the fixed order of the calls below, one per add-in with
        /// a version tag.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetAllAddinsVersions()
        {
            List<HeartbeatMetrics.Model.Power.Capability> capaList = new List<HeartbeatMetrics.Model.Power.Capability>();


            // Get addin version from devicetags
            GetAddinVersion("EvritraBatteryGaugeAddin", ref capaList);
            GetAddinVersion("IdeaNotebookAddin", ref capaList);
            GetAddinVersion("MultimediaAddin", ref capaList);
            GetAddinVersion("BatteryWidgetAddin", ref capaList);
            GetAddinVersion("SettingsWidgetAddin", ref capaList);

            return capaList;
        }

        /// <summary>
        /// Runs as async void with no await, so callers cannot wait for it, and its exceptions are
        /// caught and logged here.
        /// </summary>
        private static async void ThinkBatteryInformation()
        {
            try
            {
                int validBatteryCount = 0;
                int batteryCount = GetBatteryCount();
                LogUtil.Logger.Info(string.Format("think battery {0}", batteryCount));
                ThinkPowerClient.RpcClient powerClient = new ThinkPowerClient.RpcClient();
                // A return code of 0 means the power client initialized; otherwise nothing is
                // added to the dictionary.
                if (powerClient.ClientInitialize() == 0)
                {
                    // Battery indices are 1-based; validBatteryCount counts the indices whose
                    // status update returned 0.
                    for (int batteryIndex = 1; batteryIndex <= batteryCount; batteryIndex++)
                    {
                        int updateStatus = powerClient.UpdateSmartBatteryStatus(batteryIndex);
                        LogUtil.Logger.Info(string.Format("power update smart battery status {0}", updateStatus));
                        if (updateStatus == 0)
                        {
                            validBatteryCount++;
                        }
                    }

                    bool isSupported = false;
                    bool isEnabled = false;
                    int startValue = 0;
                    int stopValue = 0;
                    // Thresholds are read for indices 1 through the number of successful updates,
                    // not for the specific indices that succeeded.
                    for (int batteryIndex = 1; batteryIndex <= validBatteryCount; batteryIndex++)
                    {
                        powerClient.ClientGetChargeThreshold(batteryIndex, ref isSupported, ref isEnabled, ref startValue, ref stopValue);
                        if (isSupported)
                        {
                            // Keys embed the battery index, e.g. index 1 gives
                            // "Features.HardwareSettings.Power.BatteryChargeThreshold.1.CustomToggleButton"
                            // with "On" or "Off"; a key already in the dictionary makes Add throw,
                            // and the catch below ends the loop.
                            _settingsDictionary.Add(string.Format("Features.HardwareSettings.Power.BatteryChargeThreshold.{0}.CustomToggleButton", batteryIndex), isEnabled ? "On" : "Off");
                            _settingsDictionary.Add(string.Format("Features.HardwareSettings.Power.BatteryChargeThreshold.{0}.StartValueComboBox", batteryIndex), startValue.ToString());
                            _settingsDictionary.Add(string.Format("Features.HardwareSettings.Power.BatteryChargeThreshold.{0}.StopValueComboBox", batteryIndex), stopValue.ToString());
                        }
                    }
                }
                else
                {
                    LogUtil.Logger.Info("Power rpc client init failed");
                }
            }
            catch (Exception ex)
            {
                // Failures, including duplicate keys, are logged at Info level and leave any
                // entries added so far in place.
                LogUtil.Logger.Info("ThinkBatteryInformation Exception: " + ex.Message);
            }
        }
    }
}
