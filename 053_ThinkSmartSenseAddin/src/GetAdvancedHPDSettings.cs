/*
 * Reads three human-presence-detection flags from the SmartSense HPD parameters key under HKLM and
 * returns each as a Setting holding a boolean string. Every getter opens the key read-only on its
 * own, reads one DWORD with 0 as the fallback, compares it to a fixed number and closes the key in
 * finally, so the methods share no state and can be called in any order. A missing key, a
 * non-DWORD value or any other exception leaves the preset "false".
 */
using Microsoft.Win32;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    public class GetAdvancedHPDSettings
    {
        private const string LISS_HPD_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters\HPD";

        public Setting getVideoSetting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szVideoPause;
            value.Value = "false";
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH);
                if (registryKey != null)
                {
                    // Only the DWORD value 2 yields "True". bool.ToString gives capitalised "True"
                    // or "False", while a missing key leaves the lowercase preset.
                    value.Value = (((int)registryKey.GetValue(SmartSenseContractConstants.Get.szVideoPause, 0)) == 0x2).ToString();
                }

            }
	        catch(System.Exception)
	        {

	        }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }

            return value;
        }

        public Setting getCameraDetectAssistCapability()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szCameraDetectAssistCapability;
            value.Value = "false";
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH);
                if (registryKey != null)
                {
                    // This reads the same value as getCameraDetectAssistSetting but tests for any
                    // positive number, so a stored 1 gives capability "True" while the setting
                    // reports "False".
                    value.Value = (((int)registryKey.GetValue(SmartSenseContractConstants.Get.szCameraDetectAssist, 0)) > 0).ToString();
                }
             }
            catch (System.Exception)
            {

            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return value;
        }

        public Setting getCameraDetectAssistSetting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szCameraDetectAssist;
            value.Value = "false";
            RegistryKey registryKey = null;
            try
            {
                 registryKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH);
                if (registryKey != null)
                {
                    // Only 2 counts as enabled here, so 0, 1 or any other number reports "False".
                    value.Value = (((int)registryKey.GetValue(SmartSenseContractConstants.Get.szCameraDetectAssist, 0)) == 0x2).ToString();
                }
            }
            catch (System.Exception)
            {

            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return value;
        }
    }
}
