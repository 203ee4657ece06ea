using System;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.BleDeviceContract
{
    /// <summary>
    /// Vantage.BleDeviceMonitor Start/Stop/GetMonitorDevices: the payload is the list of device ids (a JSON array;
    /// Stop without one releases every device); each answers the devices monitored.
    /// </summary>
    public class BleDeviceMonitorCommand
    {
        public static Response StartMonitorHandle(string payload, Action<Response> progressCallback = null)
        {
            var ids = ParseIds(payload);
            if (ids == null || ids.Length == 0)
            {
                return new Response { ErrorCode = 400, ErrorDesc = "No device to monitor" };
            }

            BleDevicesManager.Instance.Monitor(ids);
            return GetMonitorHandle(null);
        }

        public static Response StopMonitorHandle(string payload, Action<Response> progressCallback = null)
        {
            BleDevicesManager.Instance.Release(ParseIds(payload));
            return GetMonitorHandle(null);
        }

        public static Response GetMonitorHandle(string payload, Action<Response> progressCallback = null)
        {
            return new Response { ErrorCode = 0, Payload = JsonConvert.SerializeObject(BleDevicesManager.Instance.MonitoredDevices) };
        }

        private static string[] ParseIds(string payload)
        {
            return string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<string[]>(payload);
        }
    }
}
