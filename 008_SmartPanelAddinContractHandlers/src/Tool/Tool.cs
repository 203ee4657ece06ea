using System;
using System.Management;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartPanelAddin.Tool
{
    public static class Tool
    {
        /// <summary>
        /// Capability id under which the BIOS reports an X-Rite calibrated panel.
        /// </summary>
        private const int XRiteCapabilityId = 0x00150000;

        /// <summary>
        /// True when the BIOS capability table (root\WMI EVRITRA_CAPABILITY_DATA_00) reports the X-Rite panel ability;
        /// false when it does not or cannot be read.
        /// </summary>
        public static bool IsXRiteBiosAbilitySupport()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM EVRITRA_CAPABILITY_DATA_00"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (int.Parse(obj["IDs"].ToString()) == XRiteCapabilityId)
                        {
                            return int.Parse(obj["Capability"].ToString()) == 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("IsXRiteBiosAbilitySupport: " + e.Message);
            }

            return false;
        }
    }
}
