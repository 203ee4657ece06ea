/*
 * Determines which variant is installed and returns one VantageType. It checks a consumer package,
 * then a commercial package, then four uninstall registry keys, and defaults to Consumer when none
 * is found. Package checks use PackageManager for the current user by family name. The registry
 * check opens keys under the 32-bit view in LocalMachine and disposes every key it opened.
 */
using Windows.Management.Deployment;
using Microsoft.Win32;
using System.Linq;
using Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin.Tool
{
    public class SmartNoiseCancelledAddinTool
    {
        /// <summary>
        /// Family names searched by IsUWPAppInstalled. The check order in GetVantageType gives the
        /// consumer name priority.
        /// </summary>
        public const string COMMERCIALPFN = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        public const string CONSUMERPFN = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private static readonly SmartNoiseCancelledAddinTool _instance = new SmartNoiseCancelledAddinTool();

        public static SmartNoiseCancelledAddinTool GetInstance()
        {
            return _instance;
        }

        public VantageType GetVantageType()
        {
            // If both packages are installed, Consumer wins. If no package or key is found, the
            // result is still Consumer, logged as a default.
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
                return VantageType.Baiying;
            }
            LogUtil.Logger.Info("[Vantage Type]: Get VantageType error! See as default: Consumer Vantage");
            return VantageType.Consumer;
        }

        private bool IsUWPAppInstalled(string pFN)
        {
            PackageManager packageManager = new PackageManager();
            // An empty user id limits the search to the current user's packages with this family
            // name.
            var packages = packageManager.FindPackagesForUser(string.Empty, pFN);
            if (packages.Any())
            {
                // The loop returns on its first package, so only one family name is logged before
                // true is returned.
                foreach (var package in packages)
                {
                    var packageFullName = package.Id.FamilyName;
                    LogUtil.Logger.Info($"vanFamilyNamePackage：{package.Id.FamilyName}");
                    return true;
                }
            }
            return false;
        }

        private bool IsBaiyingInstalled()
        {
            // The presence of any one of these keys counts as installed; no values inside them are
            // read.
            string keyNameDass = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1";
            string keyNameOfficalWebsite = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1";
            string keyNamePreload = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1";
            string keyNameMobile = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1";
            RegistryKey keyDass = null;
            RegistryKey keyOfficalWebsite = null;
            RegistryKey keyPreload = null;
            RegistryKey keyMobile = null;
            try
            {
                keyDass = Registry.LocalMachine.OpenSubKey(keyNameDass);
                keyOfficalWebsite = Registry.LocalMachine.OpenSubKey(keyNameOfficalWebsite);
                keyPreload = Registry.LocalMachine.OpenSubKey(keyNamePreload);
                keyMobile = Registry.LocalMachine.OpenSubKey(keyNameMobile);
                bool result = false;
                // For example, if only the third key exists, all four are logged with the three
                // missing ones as empty text, and the method returns true.
                if (keyDass != null || keyOfficalWebsite != null || keyPreload != null || keyMobile != null)
                {
                    LogUtil.Logger.Info(string.Format("keyDass: {0}", keyDass));
                    LogUtil.Logger.Info(string.Format("keyOfficalWebsite: {0}", keyOfficalWebsite));
                    LogUtil.Logger.Info(string.Format("keyPreload: {0}", keyPreload));
                    LogUtil.Logger.Info(string.Format("keyMobile: {0}", keyMobile));
                    result = true;
                }
                
                return result;
            }
            finally
            {
                // Runs even if an OpenSubKey call throws, so keys opened before the failure are
                // still disposed.
                if (keyDass != null)
                {
                    keyDass.Dispose();
                }
                if (keyOfficalWebsite != null)
                {
                    keyOfficalWebsite.Dispose();
                }
                if (keyPreload != null)
                {
                    keyPreload.Dispose();
                }
                if (keyMobile != null)
                {
                    keyMobile.Dispose();
                }
            }
        }
    }

}
