/*
 * Tracks and starts the Quick Clean screen lock and decides whether the machine supports it. Lock
 * state comes from per-user registry values that hold a start time and a duration in seconds.
 * SetLockTime launches a companion executable from the add-in's own folder, but only when no lock
 * time remains and its signature check passes. Support requires the registry policy, the base
 * utility API and a desktop or tower enclosure all to agree. One shared instance is handed out
 * through Instannce.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using TrustStatus = Evritra.CertificateValidation.TrustStatus;
using CommonFunc;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;


using Microsoft.Win32;
using ThinkKBDAddin.Entry.Agents;

using static ThinkKBDAddin.Entry.Agents.BaseUtilityAgent;
   


namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{

    public class QuickCleanAgent
    {
        /// <summary>
        /// Creates the instance lazily under SynObject, so concurrent first calls get the same
        /// object; every access takes the lock.
        /// </summary>
        public static QuickCleanAgent Instannce
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ?? (_instance = new QuickCleanAgent());
                }
            }
        }

        public bool GetLockState()
        {
            // True only while at least one whole second of lock time remains.
            return GetTimeRemaining() > 0;
        }

        /// <summary>
        /// Remaining seconds = TotalTime - (now - StartTime), floored at 0 and truncated to an int.
        /// Example: StartTime 10:00:00, TotalTime 300 and now 10:02:00.5 give 300 - 120.5 = 179.5,
        /// which is returned as 179. At 10:06:00 the result would be -60, which is returned as 0.
        /// </summary>
        public int GetTimeRemaining()
        {
            RegistryKey rk = null;
            int retLockTime = 0;
            try
            {
                // Opened read-only from HKEY_CURRENT_USER; a missing key leaves the result at 0,
                // which means unlocked.
                rk = QCKeyPath.OpenSubKey(REGISTRY_PATH_QUICKCLEAN, false);

                if (rk != null)
                {
                    var startTime = rk.GetValue(REGISTRY_PATH_QUICKCLEAN_KEY_1);
                    var totalTime = rk.GetValue(REGISTRY_PATH_QUICKCLEAN_KEY_2);

                    // Convert.ToDateTime parses with the current culture. A missing StartTime
                    // comes back null and converts to DateTime.MinValue, which makes the elapsed
                    // time huge and the result 0. A missing TotalTime converts to 0 and also gives
                    // 0.
                    DateTime dStartTime = Convert.ToDateTime(startTime);

                    int iTotalTime = Convert.ToInt32(totalTime);

                    var nowTime = DateTime.Now - dStartTime;

                    var rTime = iTotalTime - nowTime.TotalSeconds;
                    retLockTime = rTime <= 0 ? 0 : (int)rTime;
                }
            }
            catch
            {
                // A parse failure or registry error is logged and treated as no lock time.
                LogUtil.Logger.Debug("registry read error");
            }
            finally
            {
                rk?.Dispose();
                rk?.Close();
            }

            return retLockTime;
        }

        /// <summary>
        /// Passes seconds as the only command-line argument. Nothing is launched while a previous
        /// lock still has time left, or when the file's trust status is anything other than
        /// Trusted.
        /// </summary>
        public void SetLockTime(int seconds)
        {
            string path = string.Empty;
            try
            {
                // Find out current path, joined by exe name
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (assembly != null)
                {
                    // The executable is expected beside the running assembly: its directory plus
                    // APP_NAME.
                    path = System.IO.Path.GetDirectoryName(assembly.Location) + "\\" + APP_NAME;
                }

                if (GetTimeRemaining() == 0)
                {
                    TrustStatus st = FileValidator.GetTrustStatus(path);
                    if (st != TrustStatus.Trusted)
                    {
                        LogUtil.Logger.Error("Certificate validation failed - " + path);
                        return;
                    }
                    LogUtil.Logger.Info("Certificate validation success");
                    using (System.Diagnostics.Process prc = new System.Diagnostics.Process())
                    {
                        prc.StartInfo.UseShellExecute = true;
                        prc.StartInfo.FileName = path;
                        prc.StartInfo.CreateNoWindow = true;
                        prc.StartInfo.Arguments = seconds.ToString();
                        prc.Start();
                    }
                }
            }
            catch
            {
                // Any exception, including a failed process start, is only logged at debug level,
                // and the caller gets no signal.
                LogUtil.Logger.Debug("registry read error: Path:" + path + APP_NAME);
            }
         
        }

        /// <summary>
        /// Applies three gates in order: registry policy, then the base utility API, then the
        /// SMBIOS enclosure type. A policy refusal returns false at once, before the API or SMBIOS
        /// is touched.
        /// </summary>
        public bool GetIsSupportQuickClean()
        {
            bool result = false;
            result = RegistryPolicyHelper.IsQuickCleanAllowedByPolicy();           
            if (!result)
            {
                return result;
            }
            
            try
            {
                // The API writes the support flag into result by reference; an exception here
                // makes this gate false.
                if ((ThinkKBDAddin.Entry.BaseUtilErrorCode.SUCCESS == ThinkKBDAddin.Entry.BaseUtilityAPI.GetIsSupportQuickClean(ref result)) && result)
                {
                    result = true;
                }
                LogUtil.Logger.Info($"Support:{result}");
            }
            catch
            {
                result = false;
            }

            bool isMachinePass = false;
            LogUtil.Logger.Info("Start GenerateSmbInfo");
            var smbInfo = Device.Smbios;
            LogUtil.Logger.Info("GenerateSmbInfo finished");
            // Only the OptiarcDesktop and OptiarcTower enclosure types pass; any other enclosure
            // type fails this check.
            var isDesk = Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model.EnclosureType.OptiarcDesktop == smbInfo.EvritraEnclosureType;
            var isTower = Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model.EnclosureType.OptiarcTower == smbInfo.EvritraEnclosureType;
            if (isDesk || isTower)
            {
                isMachinePass = true;
            }
            
            // The non-short-circuit & combines both gates, and SMBIOS is read even when the API
            // has already said no.
            return result & isMachinePass;
        }

        #region registry path

        // This uses to handle lock state
        private readonly RegistryKey KeyPath = Registry.LocalMachine;
        public readonly string REGISTRY_PATH_LOCK_STATE = @"SYSTEM\CurrentControlSet\Services\IBMPMSVC\Parameters2\Type10\Notification";
        public readonly string REGISTRY_PATH_LOCK_STATE_KEY = @"Type13";
        public readonly int REGISTRY_PATH_LOCK_STATE_VALUE = 31408128; // 0x01DF4000
        public readonly int REGISTRY_PATH_UNLOCK_STATE_VALUE = 33505280; // 0x01FF4000

        // Launch target quick clean application
        public readonly string APP_NAME = @"GarneVel.CleanYourDevice.exe";

        // This uses to read registry
        private readonly RegistryKey QCKeyPath = Registry.CurrentUser;
        /// <summary>
        /// StartTime must convert with Convert.ToDateTime and TotalTime with Convert.ToInt32, as
        /// seconds, for GetTimeRemaining to see a lock.
        /// </summary>
        public readonly string REGISTRY_PATH_QUICKCLEAN = @"SOFTWARE\Evritra\QuickClean";
        public readonly string REGISTRY_PATH_QUICKCLEAN_KEY_1 = @"StartTime";
        public readonly string REGISTRY_PATH_QUICKCLEAN_KEY_2 = @"TotalTime";

        #endregion

        private static QuickCleanAgent _instance = null;
        private static readonly object SynObject = new object();
    }
}
