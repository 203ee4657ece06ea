using System;
using System.Linq;
using SelveZo.WMI;

namespace SelveZo.Bios
{
    public static class BiosHelper
    {
        /// <summary>
        /// Whether a display adapter with the discrete GPU's hardware id (as the BIOS reports it) is present.
        /// </summary>
        public static bool CheckDGPUExist(string gpuHWId)
        {
            if (string.IsNullOrWhiteSpace(gpuHWId))
            {
                return false;
            }

            return new WmiProvider().QueryData("root\\CIMV2", "SELECT PNPDeviceID FROM Win32_VideoController", "PNPDeviceID")
                .Any(id => id.IndexOf(gpuHWId.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
