using Microsoft.Win32;
using static SmartInteractAddin.PayloadTypes.PrivacyProtection.PrivacyProtectionContractConstants;

namespace SmartInteractAddin.ContractHandlers.PrivacyProtection
{
    /// <summary>Whether the presence sensor is the vision DSP (its service's SensorType is CVDSPLabel).</summary>
    public enum CVDSP_TYPE
    {
        DSP_NOT_INSERT,
        DSP_INSERT,
    }

    /// <summary>Privacy settings kept per user under privacyProtectionRegPath; the sensor type under the sensor service's key.</summary>
    public static class RegHelper
    {
        public static void UpdateRegValue(string name, int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(privacyProtectionRegPath))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>Each value stored replaces the one passed in; absent values keep it.</summary>
        public static void GetFeatureCapabilityAndStatusFromReg(ref int privacyProtection, ref int antiPeeping, ref int privacyAlert,
            ref int privacyAlertSnooze, ref int screenBlur, ref int privateLogin)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(privacyProtectionRegPath))
            {
                if (key == null)
                {
                    return;
                }
                privacyProtection = (int)key.GetValue(regPrivacyProtectionStatus, privacyProtection);
                antiPeeping = (int)key.GetValue(regAntiPeepingStatus, antiPeeping);
                privacyAlert = (int)key.GetValue(regPrivacyAlertStatus, privacyAlert);
                privacyAlertSnooze = (int)key.GetValue(regPrivacyAlertSnooze, privacyAlertSnooze);
                screenBlur = (int)key.GetValue(regScreenBlurStatus, screenBlur);
                privateLogin = (int)key.GetValue(regPrivateLoginStatus, privateLogin);
            }
        }

        public static CVDSP_TYPE ReadCVDSPTypeRegVal()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(cvdspTypeRegPath))
            {
                return key?.GetValue(regSensorType) is int type && type == CVDSPLabel ? CVDSP_TYPE.DSP_INSERT : CVDSP_TYPE.DSP_NOT_INSERT;
            }
        }
    }
}
