/*
 * Drives the panel's color gamut through TconAgent and the OS auto color and HDR state through
 * ACMAgent, and reports them to callers as COLOR_SCENERY numbers. The static constructor
 * initializes TCON, and on machines the panel check does not recognise, it restores the last saved
 * gamut and records the initial ACM state once. SetColorManagerState saves each applied gamut to
 * the registry, and Uninstall resets the gamut, restores ACM, and deletes that registry key. The
 * two lookup arrays translate between scenery numbers and TCON gamut types.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Evritra.VantageService.Utilities.Contract;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using SmartPanelAddin.PayloadTypes;

namespace SmartPanelAddin.ContractHandlers
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Need to keep name in sync with back-end")]
    public class TconColorResponder
    {
        /// <summary>
        /// WebBrowsing through HDR number 1 to 6, and AutoColor_HDR is 5 * 10 + 6 = 56.
        /// </summary>
        enum COLOR_SCENERY
        {
            None = 0,
            WebBrowsing,
            PhotoBrowsing,
            GamingVideo,
            FactoryReset,
            AutoColor,
            HDR,
            AutoColor_HDR = AutoColor * 10 + HDR
        };

        #region Consts
        private const string regPath = @"SOFTWARE\Evritra\VantageService\AddinData\SmartPanelAddin";

        /// <summary>
        /// Indexed by TCON gamut type: 0 gives FactoryReset (4), 1 gives GamingVideo (3), 2 gives
        /// WebBrowsing (1), and 3 gives PhotoBrowsing (2).
        /// </summary>
        private static readonly int[] _tcon2Color = new int[] { (int)COLOR_SCENERY.FactoryReset, (int)COLOR_SCENERY.GamingVideo, (int)COLOR_SCENERY.WebBrowsing, (int)COLOR_SCENERY.PhotoBrowsing };

        /// <summary>
        /// Indexed by scenery 0 to 4, giving gamut 0, 2, 3, 1, 0; for 1 to 4 this reverses
        /// _tcon2Color.
        /// </summary>
        private static readonly int[] _color2Tcon = new int[] { 0, 2, 3, 1, 0 };

        /// <summary>
        /// Bitmask filled by TconAgent.Init; GetAbility reads bits 0x08, 0x100, 0x200 and 0x400.
        /// </summary>
        private static ulong _ability = 0;

        /// <summary>
        /// Zero means TCON initialized; GetAbility reports it as ErrorCode.
        /// </summary>
        private static ulong _initRet = 0;
        #endregion

        /// <summary>
        /// The whitelist status must be known before Init because it is passed in. Restoring from
        /// the registry and saving ACMInitialState happen only when GetIfSupportYogaMonitor is
        /// false. ACMInitialState is written only if absent, so it keeps the first state ever seen.
        /// Exceptions inside the try block are logged.
        /// </summary>
        static TconColorResponder()
        {
            LogUtil.Logger.Info("TconColor---Constructed!");
            bool isPanelMachine = ACMAgent.GetWhiteListStatus();

            _initRet = TconAgent.Init(ref _ability, isPanelMachine);

            LogUtil.Logger.Info("TconColorResponder---_ability: " + _ability.ToString());
            LogUtil.Logger.Info("TconColorResponder---isPanelMachine: " + ACMAgent.GetWhiteListStatus().ToString());

            bool IfSupportYogaMonitor = GetIfSupportYogaMonitor();

            LogUtil.Logger.Info("The PC Which Support Yoga Monitor? " + (IfSupportYogaMonitor == true ? "Yes" : "No"));
            try
            {
                if (!IfSupportYogaMonitor)
                {
                    LogUtil.Logger.Info("TconColorResponder Init, Start Receovery From Registry");
                    RecoveryFromRegistry();

                    RegistryKey myKey = Registry.LocalMachine.CreateSubKey(regPath, true);
                    if (myKey.GetValue("ACMInitialState") == null)
                    {
                        myKey.SetValue("ACMInitialState", ACMAgent.GetACMStatus());
                    }
                }
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("Crush occured! Info: " + e.Message);
            }
        }

        ~TconColorResponder()
        {
            TconAgent.Uninit();
            LogUtil.Logger.Info("TconColor---Destructed!");
        }

        #region ColorSettings

        /// <summary>
        /// For _ability 0x308, ability is 1, Gamingvideo 1, Webbrowsing 1 and Photobrowsing 0.
        /// ACMAgent is asked about AutoColor only when bit 0x08 is set, and Factoryreset is always
        /// 0.
        /// </summary>
        public static Response GetAbility(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("TconGetAbility---GetAbility !");

            Response response = new Response { ErrorCode = (int)_initRet };
			response.ErrorDesc = _initRet == 0 ? "Succeed" : "Failed";

            var result = new TconColor_GetAbility();

			int ability = (_ability & 0x08UL)!=0 ? 1 : 0;

            result.F2003 = result.ability = ability;
            result.Gamingvideo = (uint)((_ability & 0x100UL) != 0 ? 1 : 0);
            result.Webbrowsing = (uint)((_ability & 0x200UL) != 0 ? 1 : 0);
            result.Photobrowsing = (uint)((_ability & 0x400UL) != 0 ? 1 : 0);

			if (ability == 0)
			{		
                result.AutoColor = 0;			
			}
			else
			{
                result.AutoColor = (uint)(ACMAgent.GetAbility() ? 1 : 0);
			}

            result.Factoryreset = 0;

			LogUtil.Logger.Info("TconColorGetAbility-colorAbility: " + ability.ToString());

			response.Payload = result.ToJson();
			LogUtil.Logger.Info(response.Payload);
			return response;
		}

        public static Response GetIs24H2OrLater(string payload, Action<Response> reportProgress)
        {
            ulong retVal = ACMAgent.GetIs24H2OrLater();
            Response response = new Response();
            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            // Only a return of 1 gives "true".
            response.Payload = retVal == 1 ? "true" : "false";
            response.Type = ResponseType.Success;

            LogUtil.Logger.Info("TconColor---GetIs24H2OrLater:" + response.Payload);
            return response;
        }

        /// <summary>
        /// On 24H2 or later with ACM or HDR on, the OS state wins: both give 56, HDR alone 6, and
        /// ACM alone 5. Otherwise the TCON gamut is mapped through _tcon2Color. The % 4 keeps the
        /// index in range, so a gamut of 5 reads index 1 and gives 3. If the native call leaves lvl
        /// at 0, the result is 4 and ErrorCode carries the failure.
        /// </summary>
        public static Response GetColorManagerState(string payload, Action<Response> progressCallback)
        {
            ulong retVal = 0;
            ulong lvl = 0;

            var response = new Response();

            bool is24H2OrLater = ACMAgent.GetIs24H2OrLater() == 1;
            bool acmStatus = ACMAgent.GetACMStatus();
            bool hdrStatus = ACMAgent.GetHDRStatus();

            LogUtil.Logger.Info("is24H2OrLater:" + is24H2OrLater.ToString() + ", acmStatus:" + acmStatus.ToString() + ", hdrStatus:" + hdrStatus.ToString());
            if (is24H2OrLater && (acmStatus || hdrStatus))
            {
                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                response.Type = ResponseType.Success;

                if(acmStatus && hdrStatus)
                {
                    response.Payload = ((int)COLOR_SCENERY.AutoColor_HDR).ToString();
                }
                else if(hdrStatus)
                {
                    response.Payload = ((int)COLOR_SCENERY.HDR).ToString();
                }
                else
                {
                    response.Payload = ((int)COLOR_SCENERY.AutoColor).ToString();
                }
            }
            else
            {
                retVal = TconAgent.GetGamutType(ref lvl);

                response.ErrorCode = Convert.ToInt32(retVal);
                response.ErrorDesc = retVal == 0 ? "Succeed" : "Failed";

                var mode = _tcon2Color[lvl % 4];
                response.Payload = mode.ToString();
                response.Type = ResponseType.Success;
            }

            LogUtil.Logger.Info("TconColor---GetColorManagerState:" + response.Payload);
            
            return response;
        }
        
        /// <summary>
        /// A value above 5 returns ErrorCode 3 and payload "false". A value of 5 with ACM ability
        /// turns ACM on and leaves the gamut alone. Anything else turns ACM off and maps through
        /// _color2Tcon, so 3 gives gamut 1, and 5 without ACM ability gives 5 % 5 = 0, which is
        /// gamut 0. ulong.Parse throws on a negative or non-numeric payload, and this method does
        /// not catch it.
        /// </summary>
        public static Response SetColorManagerState(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("[Command] TconColor--SetColorManagerState:" + payload);
            ulong retVal = 0;
            ulong lvl = ulong.Parse(payload);
            var response = new Response();

            if (lvl > 5)
            {
                response.ErrorCode = 3;
                response.Payload = "false";
                response.Type = ResponseType.Success;
                return response;
            }

            if (lvl == 5 && ACMAgent.GetAbility())
            {
                ACMAgent.SetACMStatus(true);
                response.ErrorCode = (int)0;
                response.ErrorDesc = "Succeed";
            }
            else
            {
                ACMAgent.SetACMStatus(false);

                int mode = _color2Tcon[lvl % (ulong)_color2Tcon.Length];
                LogUtil.Logger.Info("TconAgent.SetGamutType:" + mode.ToString());
                retVal = TconAgent.SetGamutType((ulong)mode);
                SaveToRegistry();
                response.ErrorCode = Convert.ToInt32(retVal);
                response.ErrorDesc = retVal == 0 ? "Succeed" : "Failed";
            }

            // Payload is "true" even when SetGamutType fails; ErrorCode carries the native result.
            response.Payload = "true";
            response.Type = ResponseType.Success;
            return response;
        }

        /// <summary>
        /// Stores the gamut read back from TCON, not the requested one, so the registry matches
        /// what the panel reports.
        /// </summary>
        private static void SaveToRegistry()
        {
            try
            {
                RegistryKey myKey = Registry.LocalMachine.CreateSubKey(regPath, true);
                ulong lvl = 0;
                string value = string.Empty;

                TconAgent.GetGamutType(ref lvl);
                value += lvl.ToString();
                LogUtil.Logger.Info("Save To Reg: " + value);
                myKey.SetValue("TconSettings_GamutType", value);
                myKey.Close();
            }
            catch(Exception e)
            { 
                LogUtil.Logger.Error("Crush occured! Info: " + e.Message);
            }
        }

        /// <summary>
        /// A missing key or value leaves the panel untouched; a stored value that fails to parse is
        /// caught and logged.
        /// </summary>
        private static void RecoveryFromRegistry()
        {
            LogUtil.Logger.Info("[Command] RecoveryFromRegistry");
            try
            {
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey(regPath);
                if (myKey == null)
                {
                    return;
                }

                var val_obj = myKey.GetValue("TconSettings_GamutType");
                if (val_obj == null)
                {
                    return;
                }

                string value = val_obj.ToString();

                LogUtil.Logger.Info("TconAgent.SetGamutType:" + ulong.Parse(value).ToString());
                TconAgent.SetGamutType(ulong.Parse(value));
                myKey.Close();
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("Crush occured! Info: " + e.Message);
            }
        }

        /// <summary>
        /// Gamut 0 reads back as FactoryReset through _tcon2Color.
        /// </summary>
        public static void Reset()
        {
            LogUtil.Logger.Info("TconColor---Reset called!");

            LogUtil.Logger.Info("TconAgent.SetGamutType: 0" );
            TconAgent.SetGamutType(0);
        }

        /// <summary>
        /// Resets the gamut first, then restores ACM to the recorded initial state, then deletes
        /// the key. If ACMInitialState is absent, ToString on the null value throws; that exception
        /// is logged and the key stays.
        /// </summary>
        public static void Uninstall()
        {
            Reset();
            LogUtil.Logger.Info("TconColor---Uninstall called!");

            try
            {
                using (var localMachine = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (localMachine == null)
                    {
                        return;
                    }
                    ACMAgent.SetACMStatus(bool.Parse(localMachine.GetValue("ACMInitialState").ToString()));
                    Registry.LocalMachine.DeleteSubKey(regPath, false);
                }
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("Crush occured! Info: " + e.Message);
            }
        }

        #endregion
        /// <summary>
        /// Returns true when the SMBIOS family and machine type exactly match one of three listed
        /// pairs, or when the BIOS ability check in Tool.Tool reports support. The string
        /// comparisons are case-sensitive.
        /// </summary>
        public static bool GetIfSupportYogaMonitor()
        {
            bool isXRitePanel = false;
            Evritra.VantageService.Utilities.DeviceInformation.Smbios.ISmbInfo smbInfo = Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios;
			string Family = smbInfo.Family.ToString();
			string Mt = smbInfo.Mt.ToString();
            LogUtil.Logger.Info("FamilyName: " + Family +"mtcode"+Mt);
            if ((Family == "YOGA Pro 16 IPH11" && Mt == "83SF") || (Family == "Yoga Pro 9 16IPH11" && Mt == "83SF") || (Family == "Pro 9 16IPH11" && Mt == "83U9"))
            {
                isXRitePanel = true;
            }
            if (Tool.Tool.IsXRiteBiosAbilitySupport() == true)
            {
                isXRitePanel = true;
            }
            return isXRitePanel;
        }
    }
}
