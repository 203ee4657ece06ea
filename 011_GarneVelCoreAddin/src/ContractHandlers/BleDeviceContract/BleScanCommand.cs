using System;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;

namespace GarneVel.CoreAddin.ContractHandlers.BleDeviceContract
{
    /// <summary>
    /// Vantage.BleDeviceMonitor StartBleScan/StopBleScan/ResetBleScan: switches the advertisement scan and answers
    /// its state (Off, Scanning, Paused).
    /// </summary>
    public class BleScanCommand
    {
        public static Response StartScanHandle(string payload, Action<Response> progressCallback = null)
        {
            return Fire(ScanTriggers.Start);
        }

        public static Response StopScanHandle(string payload, Action<Response> progressCallback = null)
        {
            return Fire(ScanTriggers.Stop);
        }

        public static Response ResetScanHandle(string payload, Action<Response> progressCallback = null)
        {
            return Fire(ScanTriggers.Reset);
        }

        private static Response Fire(ScanTriggers trigger)
        {
            BleAdsFsm.Instance.Fire(trigger);
            return new Response { ErrorCode = 0, Payload = "\"" + BleAdsFsm.Instance.CurrentState + "\"" };
        }
    }
}
