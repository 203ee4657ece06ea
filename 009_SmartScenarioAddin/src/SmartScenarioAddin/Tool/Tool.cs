/*
 * Works out which of several related desktop apps is installed on the machine and reports it as a
 * VantageType, along with two separate checks for the FUJI condition. GetVantageType asks the
 * package manager about two UWP package family names in a fixed order, then falls back to registry
 * uninstall entries. UpdateVantageType stores that result as a DWORD under the current user's
 * registry hive. isFUJI_Reg reads a machine-wide registry value, while isFUJI_Hyp asks an RPC
 * service for hypothesis groups. Every check logs its outcome, and the two FUJI checks turn their
 * failures into false.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Windows.Management.Deployment;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartScenarioAddin.Tool
{
    internal class Tool
    {
        public const string COMMERCIALPFN = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        public const string CONSUMERPFN = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        /// <summary>
        /// The checks run in priority order, so a machine with both UWP packages installed reports
        /// Consumer. When nothing is found, the result is still Consumer, so callers cannot tell
        /// "not installed" apart from a real Consumer install.
        /// </summary>
        public static VantageType GetVantageType()
        {
            if (IsUWPAppInstalled(CONSUMERPFN))
            {
                LogUtil.Logger.Info("[Vantage Type]: Consumer Vantage");
                return VantageType.Consumer;
            }
            else if (IsUWPAppInstalled(COMMERCIALPFN))
            {
                LogUtil.Logger.Info("[Vantage Type]: Commercial Vantage");
                return VantageType.Commercial;
            }
            else if (IsBaiyingInstalled())
            {
                LogUtil.Logger.Info("[Vantage Type]: Baiying");
                return VantageType.Velvitor;
            }
            else
            {
                LogUtil.Logger.Info("[Vantage Type]: Get VantageType error! See as default: Consumer Vantage");
                return VantageType.Consumer;
            }
        }

        /// <summary>
        /// The key is opened for writing and created if it is absent, so the first run on a machine
        /// still stores a value. Any earlier VantageType value is overwritten with the enum's
        /// integer.
        /// </summary>
        public static void UpdateVantageType()
        {
            var curType = GetVantageType();
            var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900", true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900");
            }
            key.SetValue("VantageType", (int)curType, RegistryValueKind.DWord);
            key.Close();
        }

        /// <summary>
        /// Only checks that the value exists, not what it holds, so any stored VantageType counts
        /// as FUJI. A missing key gives null through the null-conditional and also returns false.
        /// </summary>
        public static bool isFUJI_Reg()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\CompanionApp"))
            {
                if (key?.GetValue("VantageType") == null)
                {
                    LogUtil.Logger.Info("[FUJI Type]: Not Fuji!");
                    return false;
                }
                else
                {
                    LogUtil.Logger.Info("[FUJI Type]: Is Fuji!");
                    return true;
                }
            }
        }

        /// <summary>
        /// The service's reply is parsed twice: once for errorcode and payload, and again because
        /// payload is itself a JSON string holding result.AdaptiveModes.
        /// </summary>
        public static bool isFUJI_Hyp()
        {
            try
            {
                var jsonPayload = new JObject
                {
                    ["var"] = "HypothesisGroups"
                };
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = jsonPayload.ToString()
                };
                var client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var response = client.MakeRequest(request.ToJson(), null, null);
                var jsonResponse = JObject.Parse(response);
                // If errorcode is absent, the indexer yields null and this line throws. The
                // general catch below turns that into false.
                var errorCode = jsonResponse["errorcode"].ToObject<int>();
                if (errorCode != 0)
                {
                    LogUtil.Logger.Info($"[FUJI Type]: RPC call failed with error code {errorCode}. Not Fuji!");
                    return false;
                }
                var payload = jsonResponse["payload"]?.ToString();
                if (string.IsNullOrEmpty(payload))
                {
                    LogUtil.Logger.Info("[FUJI Type]: payload is missing or empty. Not Fuji!");
                    return false;
                }
                var payloadObject = JObject.Parse(payload);
                var adaptiveModes = payloadObject["result"]?["AdaptiveModes"]?.ToString();
                if (string.IsNullOrEmpty(adaptiveModes))
                {
                    LogUtil.Logger.Info("[FUJI Type]: AdaptiveModes value is missing in the RPC response. Not Fuji!");
                    return false;
                }
                // The comparison is exact and case-sensitive, so "True", "1" or any other text
                // gives false.
                bool isFuji = (adaptiveModes == "true");
                LogUtil.Logger.Info($"[FUJI Type]: AdaptiveModes value: {adaptiveModes}. Is Fuji: {isFuji}");
                return isFuji;
            }
            catch (JsonReaderException jsonEx)
            {
                LogUtil.Logger.Info($"[FUJI Type]: JSON parsing error during RPC call: {jsonEx.Message}. Not Fuji!");
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"[FUJI Type]: Exception occurred during RPC call: {ex.Message}. Not Fuji!");
                return false;
            }
        }

        /// <summary>
        /// An empty user security id makes FindPackagesForUser search the current user's packages
        /// for this family name. The method returns true on the first match and logs that match's
        /// family name.
        /// </summary>
        private static bool IsUWPAppInstalled(string pFN)
        {
            var packageManager = new PackageManager();
            var packages = packageManager.FindPackagesForUser(string.Empty, pFN);

            if (packages.Any())
            {
                foreach (var package in packages)
                {
                    var vanFamilyNamePackage = package.Id.FamilyName;
                    LogUtil.Logger.Info("vanFamilyNamePackage：" + package.Id.FamilyName);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks under the 32-bit view of HKLM for four uninstall entries. Any single one being
        /// present is enough to return true.
        /// </summary>
        private static bool IsBaiyingInstalled()
        {
            var keyDassPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1";
            var keyOfficalWebSitePath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1";
            var keyPreloadPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1";
            var keyMobile = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1";

            RegistryKey keyDass = null;
            RegistryKey keyOfficalWebSite = null;
            RegistryKey keyPreload = null;
            RegistryKey keyMbl = null;
            try
            {

                keyDass = Registry.LocalMachine.OpenSubKey(keyDassPath);
                keyOfficalWebSite = Registry.LocalMachine.OpenSubKey(keyOfficalWebSitePath);
                keyPreload = Registry.LocalMachine.OpenSubKey(keyPreloadPath);
                keyMbl = Registry.LocalMachine.OpenSubKey(keyMobile);

                bool exist = false;
                if (keyDass != null || keyOfficalWebSite != null || keyPreload != null || keyMbl != null)
                {
                    // A key that is absent is null, so it is logged as an empty value. These lines
                    // log all four keys whenever at least one is found.
                    LogUtil.Logger.Info($"keyDass: {keyDass}");
                    LogUtil.Logger.Info($"keyOfficalWebsite: {keyOfficalWebSite}");
                    LogUtil.Logger.Info($"keyPreload: {keyPreload}");
                    LogUtil.Logger.Info($"keyMobile: {keyMbl}");
                    exist = true;
                }

                return exist;
            }
            finally
            {
                keyDass?.Dispose();
                keyOfficalWebSite?.Dispose();
                keyPreload?.Dispose();
                keyMbl?.Dispose();
            }
        }

    }
}
