using Evritra.ImController.Contracts.SystemManagement.SmartGesture;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SmartInteractAddin.ContractHandlers.PrivacyProtection
{
    /// <summary>Whether the fusion (privacy) service supports the features on this machine.</summary>
    public enum PRIVACY_PROTECTION_FEATURE { NOT_SUPPORT = 0, SUPPORT = 1 }

    public enum PRIVACY_PROTECTION_STATE { OFF = 0, ON = 1 }

    public enum ANTI_PEEPING_STATE { OFF = 0, ON = 1 }

    public enum PRIVACY_ALERT_STATE { OFF = 0, ON = 1 }

    public enum PRIVACY_ALERT_SNOOZE_STATE { CLOSE = 0, OPEN = 1 }

    public enum SCREEN_BLUR_STATE { OFF = 0, ON = 1 }

    public enum PRIVATE_LOGIN_STATE { OFF = 0, ON = 1 }

    /// <summary>A feature the device refused to switch.</summary>
    public enum FEATURE_STATE { OUT_OF_ABILITY = -1 }

    public enum CV_SHUTTER_STATUS { DISABLE = 0, ENABLE = 1 }

    public enum CommandErrCode { SUCCESS = 0 }

    /// <summary>
    /// Machines on which privacy protection is not shown: the block list of the addin's cloud setting "PrivacyProtection"
    /// (items filtering the SMBIOS family name or machine type), as the gesture white list is given.
    /// </summary>
    public static class PrivacyProtectionHelper
    {
        public static bool IsBlockPrivacyProtectionShow()
        {
            try
            {
                string json = null;
                AddinEnvironment.CloudSettings?.TryGetValue("PrivacyProtection", out json);
                var list = json == null ? null : JsonConvert.DeserializeObject<PrivacyProtectionList>(json);
                return list?.PrivacyProtectionBlackList?.Any(item =>
                    item.Set.Contains(item.Filter == "FamilyName" ? Device.Smbios.Family : item.Filter == "MTCode" ? Device.Smbios.Mt : null,
                        StringComparer.CurrentCultureIgnoreCase)) == true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("IsBlockPrivacyProtectionShow: " + e.Message);
                return false;
            }
        }
    }
}
