/*
 * Static helpers the toast classes use to decide whether a toast may show and which app should
 * show it. Install checks look for packages through InstallationChecker and, for one app, also
 * look for uninstall entries in the 32-bit HKLM view. IsVantageFirst combines both install checks
 * with the region code. Two RPC helpers query a local service, one for a device-filter result and
 * one for a quiet-period flag, and IsQuietTimeFinished caches the quiet-period answer per feature
 * in HKCU. Several helpers swallow exceptions and return a fixed default instead.
 */
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.PayloadTypes.Toast;
using System;
using System.Globalization;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.System.UserProfile;

namespace SmartInteractAddin.Toast
{ 
	public class CommonToastFunc
    {
        // Baiying PFN for UWP version
        private const string BaiyingAppPfn = "E046963F.ElbeVo_k1h2ywk1493x8";
        private const string BaiyingAppPfn2 = "E046963F.ElbeVo_k1h2ywk1493x8!App";
        // registry path for baiying uninstall
        private const string BaiyingRegDaas = "SOFTWARE\\" + @"Microsoft\Windows\CurrentVersion\Uninstall\" + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1";
        private const string BaiyingRegMobile = "SOFTWARE\\" + @"Microsoft\Windows\CurrentVersion\Uninstall\" + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1";
        private const string BaiyingRegPreload = "SOFTWARE\\" + @"Microsoft\Windows\CurrentVersion\Uninstall\" + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1";
        private const string BaiyingRegOfficial = "SOFTWARE\\" + @"Microsoft\Windows\CurrentVersion\Uninstall\" + "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1";

        // Check Vantage install or not?
        public static bool IsVantageInstalled()
        {
            // Either of the two package family names counts as installed. There is no exception
            // handling here, so a failure inside InstallationChecker reaches the caller.
            return InstallationChecker.IsPackageInstalled(InstallationChecker.VantageFamilyName)
                || InstallationChecker.IsPackageInstalled(InstallationChecker.VantageBetaFamilyName);
        }

        // Check Baiying install or not?
        public static bool IsBaiyingInstalled()
        {
            try
            {
                // The checks short-circuit, so later package and registry lookups are skipped once
                // one succeeds, and an exception from any lookup makes the method return false.
                bool bInstalled = InstallationChecker.IsPackageInstalled(BaiyingAppPfn) 
                    || InstallationChecker.IsPackageInstalled(BaiyingAppPfn2)
                    || IsExistedUninstallRegKey(BaiyingRegDaas)
                    || IsExistedUninstallRegKey(BaiyingRegMobile)
                    || IsExistedUninstallRegKey(BaiyingRegPreload)
                    || IsExistedUninstallRegKey(BaiyingRegOfficial);
                LogUtil.Logger.Info($"Baiying app isInstalled: {bInstalled}");
                return bInstalled;
            }
            catch(Exception)
            {
            }
            return false;
        }

        // Get priority for showing toast: 1st vantage; 2nd baiying
        public static bool IsVantageFirst()
        {
            // The outcome works out as follows: both apps installed gives true unless the region
            // is "cn"; only the app checked by IsBaiyingInstalled gives false; only the other app,
            // or neither, gives true.
            bool bVantageInstalled = IsVantageInstalled();
            bool bBaiyingInstalled = IsBaiyingInstalled();
            string strCurRegionCode = GetRegionCode();
            // ToLower makes the comparison case-insensitive, so "CN" makes isRoW false, while a
            // null or empty code makes it true.
            bool isRoW = (strCurRegionCode?.ToLower() != "cn");

            bool bIsVantageFirst = true;
            if (bVantageInstalled && bBaiyingInstalled)
            {
                bIsVantageFirst = isRoW;
            }
            else if (!bVantageInstalled && bBaiyingInstalled)
            {
                bIsVantageFirst = false;
            }

            LogUtil.Logger.Info($"VantageInstalled ={bVantageInstalled}, BaiyingInstalled ={bBaiyingInstalled}, isRoW ={isRoW}, isVanFirst={bIsVantageFirst}");
            return bIsVantageFirst;
        }

        /// <summary>
        /// Asks the local RPC service for "Calc-QuietPeriod" on the "VantageService.OOBE" contract.
        /// A non-zero error code is thrown and, like any other failure, caught so the method
        /// returns false, meaning "not in a quiet period".
        /// </summary>
        public static bool IsNewWindowsQuietTime()
        {
            try
            {
                RpcClient oRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D"); //Must use evritra guid
                var request = new Request
                {
                    Contract = "VantageService.OOBE",
                    Command = "Calc-QuietPeriod",
                    Payload = null
                };
                string result = oRpcClient.MakeRequest(request.ToJson(), null, null);
                Response response = Response.FromJson(result);
                if (response.ErrorCode != 0)
                {
                    throw new Exception($"ErrCode: {response.ErrorCode}, ErrDesc: {response.ErrorDesc}");
                }
                var calcRes = QuietPeriodResponse.FromJson(response.Payload);
                return calcRes.IsQuietPeriod;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Sends featurePayload unchanged to the "calc" command of the device-filter contract and
        /// returns true only if the response payload's Result renders as "true", ignoring case. A
        /// null response, payload or Result, or any exception, gives false.
        /// </summary>
        public static bool IsHypothesisSupportFeature(string featurePayload)
        {
            bool bRes = false;
            try
            {
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = featurePayload,
                };
                RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D"); //Must use evritra guid
                string result = client.MakeRequest(request.ToJson(), null, null);
                LogUtil.Logger.Info("IsHypothesisSupport response = " + result);

                if (result != null)
                {
                    string strPayload = Response.FromJson(result)?.Payload;
                    if (strPayload != null)
                    {
                        DeviceFilterResponse filterResponse = DeviceFilterResponse.FromJson(strPayload);
                        string strRes = filterResponse?.Result?.ToString();
                        if (strRes != null)
                        {
                            bRes = string.Equals(strRes, "true", StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("IsHypothesisSupport Exception: " + e.ToString());
                return false;
            }

            return bRes;
        }

        /// <summary>
        /// Returns true on systems that IsNewWindowsOS does not treat as new, and on any exception.
        /// Otherwise the per-feature QuietTimeFinished value caches the answer: a stored non-zero
        /// value returns true at once, while 0 or a missing value triggers the RPC. The method then
        /// stores 1 when no quiet period is reported and 0 while one is, so the RPC repeats until
        /// the quiet period ends.
        /// </summary>
        public static bool IsQuietTimeFinished(string featureRegKey)
        {
            bool bNeedQuietTime = true;

            try
            {
                if (!IsNewWindowsOS())
                {
                    return true;
                }

                RegistryKey root = Registry.CurrentUser;
                // The key is opened writable, or created when absent, because the result is
                // written back into it.
                RegistryKey key = root.OpenSubKey(featureRegKey, true) ?? root.CreateSubKey(featureRegKey);
                if (key != null)
                {
                    // A missing value reads as "0", which sends the call on to the RPC check
                    // below.
                    int nInfo = Convert.ToInt32(key.GetValue(Constants.QuietTimeFinished) ?? "0");
                    if (nInfo == 0)
                    {
                        bNeedQuietTime = !IsNewWindowsQuietTime();
                        key.SetValue(Constants.QuietTimeFinished, bNeedQuietTime ? 1 : 0, RegistryValueKind.DWord);
                    }

                    key.Close();
                    root.Close();
                }
            }
            catch (Exception)
            {
                return true;
            }

            return bNeedQuietTime;
        }

        // Check 2 strings are equal?
        public static bool IsEquals(string a, string b)
        {
            // Uses invariant-culture comparison ignoring case; two nulls compare equal, while a
            // null and a non-null do not.
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        // Check string contains or not
        public static bool IsContains(string a, string b)
        {
            // Null, empty or whitespace-only input on either side returns false; otherwise the
            // match ignores case, e.g. ("Action=NotShowAgain", "notshowagain") gives true.
            if (!string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b))
            {
                string strSrcLower = a.ToLower();
                string strSubLower = b.ToLower();

                return strSrcLower.Contains(strSubLower);
            }
            return false;
        }

        /// <summary>
        /// Returns false when Device.Os is null. Otherwise an OsSku containing "win11" in any case
        /// decides the result, and the build number is examined only when it does not.
        /// </summary>
        private static bool IsNewWindowsOS()
        {
            var osInfo = Device.Os;
            if (osInfo == null)
            {
                return false;
            }

            // WIN11 as 1st rule
            if (string.Concat(osInfo.OsSku ?? "").Contains("win11", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // 2nd rule
            return CommonToastFunc.IsNewOsByVersionNumber(osInfo.OsFullVersion);
        }

        // Equal or later than build 21xxx
        private static bool IsNewOsByVersionNumber(string strOsVersion)
        {
            bool bIsNewOs = false;
            if (string.IsNullOrWhiteSpace(strOsVersion))
            {
                return bIsNewOs;
            }
            string[] strArr = strOsVersion.Split('.');

            if (strArr.Length >= 3)
            {
                // Only the third dot-separated part is read. A non-numeric part makes
                // Convert.ToInt64 throw, which IsQuietTimeFinished catches and treats as finished.
                long nBuildVersion = Convert.ToInt64(strArr[2]);

                // Reduce the build number to its leading two digits
                while (nBuildVersion > 100)
                {
                    // The loop stops once the value is 100 or less; for example, 22000 becomes
                    // 2200, 220, then 22 (new), and 19045 becomes 1904, 190, then 19 (not new).
                    nBuildVersion = nBuildVersion / 10;
                }

                // Leading digits 21 and later
                bIsNewOs = (nBuildVersion >= 21);
            }

            LogUtil.Logger.Info($"Device OsVersion = [{strOsVersion}], NewOs = [{bIsNewOs}]");
            return bIsNewOs;
        }

        private static bool IsExistedUninstallRegKey(string strUninstallRegKey)
        {
            bool bIsExisted = false;
            try
            {
                if (string.IsNullOrWhiteSpace(strUninstallRegKey))
                {
                    return bIsExisted;
                }

                // Opens HKLM through the 32-bit registry view, so on 64-bit Windows the lookup is
                // redirected to the WOW6432Node branch. Only the subkey's existence is tested, not
                // its values.
                using (RegistryKey regKeyAppRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey regItem = regKeyAppRoot.OpenSubKey(strUninstallRegKey))
                    {
                        if (regItem != null)
                        {
                            bIsExisted = true;

                            regItem.Close();
                        }
                    }
                    regKeyAppRoot.Close();
                }
            }
            catch (Exception)
            {
            }

            return bIsExisted;
        }

        /// <summary>
        /// Tries Device.Os.CurrentGeo first, then the user's home geographic region, then a
        /// specific culture whose region English name contains the current region's English name.
        /// If any step throws, for example when FirstOrDefault finds no match and yields null, the
        /// value last assigned is returned, possibly empty or null.
        /// </summary>
        private static string GetRegionCode()
        {
            string regionCode = string.Empty;
            try
            {
                regionCode = Device.Os.CurrentGeo;
                if (string.IsNullOrWhiteSpace(regionCode))
                {
                    regionCode = GlobalizationPreferences.HomeGeographicRegion;
                    if (string.IsNullOrWhiteSpace(regionCode))
                    {
                        var regions = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(x => new RegionInfo(x.LCID));
                        var currentRegion = RegionInfo.CurrentRegion.EnglishName;
                        regionCode = regions.FirstOrDefault(region => region.EnglishName.Contains(currentRegion)).TwoLetterISORegionName;
                    }
                }
            }
            catch (Exception) { }
            return regionCode;
        }
    }  // End class CommonToastFunc
}
