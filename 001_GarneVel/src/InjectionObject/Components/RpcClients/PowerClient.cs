using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.SerializeUtil;
using Windows.Devices.Power;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    /// <summary>vantageAPI.PowerClient: the battery's state (the aggregate battery report) as JSON for the web UI.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PowerClient
    {
        public string GetBatteryReport()
        {
            var report = Battery.AggregateBattery.GetReport();
            return new
            {
                status = report.Status.ToString(),
                chargeRateInMilliwatts = report.ChargeRateInMilliwatts,
                remainingCapacityInMilliwattHours = report.RemainingCapacityInMilliwattHours,
                fullChargeCapacityInMilliwattHours = report.FullChargeCapacityInMilliwattHours
            }.ToJson();
        }
    }
}
