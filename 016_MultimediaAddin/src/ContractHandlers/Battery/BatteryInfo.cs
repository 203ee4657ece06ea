using System;
using System.Linq;
using System.Management;
using Evritra.Modern.Contracts.BatteryInformation;
using Evritra.VantageService.Utilities;

namespace MultimediaAddin.ContractHandlers.Battery
{
    /// <summary>
    /// The system battery as WMI (Win32_Battery) reports it: whether one is present, its charge status and the
    /// charge left in percent.
    /// </summary>
    public static class BatteryInfo
    {
        public static bool IsPresent() => Query().Length > 0;

        public static object Read()
        {
            var battery = Query().FirstOrDefault();
            if (battery == null)
            {
                return new { Capability = CapabilityType.None.ToString() };
            }

            // Win32_Battery.BatteryStatus: 1 discharging, 2 on AC, 6-9 charging.
            var status = Convert.ToInt32(battery["BatteryStatus"]);
            var chargeStatus = status >= 6 && status <= 9 ? BatteryChargeStatusType.Charging
                : status == 1 ? BatteryChargeStatusType.Discharging
                : status == 2 ? BatteryChargeStatusType.NoActivity
                : BatteryChargeStatusType.Error;
            return new
            {
                Capability = CapabilityType.BatteryInformation.ToString(),
                ChargeStatus = chargeStatus.ToString(),
                EstimatedChargeRemaining = Convert.ToInt32(battery["EstimatedChargeRemaining"]),
            };
        }

        private static ManagementBaseObject[] Query()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Battery"))
                {
                    return searcher.Get().Cast<ManagementBaseObject>().ToArray();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Battery: WMI query failed: " + e.Message);
                return new ManagementBaseObject[0];
            }
        }
    }
}
