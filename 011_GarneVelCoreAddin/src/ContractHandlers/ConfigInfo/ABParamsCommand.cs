using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using GarneVel.CoreAddin.PayloadTypes.ConfigInfo;

namespace GarneVel.CoreAddin.ContractHandlers.ConfigInfo
{
    /// <summary>
    /// The parameters A/B groups are drawn from: this device's id.
    /// </summary>
    public class ABParamsCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return new Response { ErrorCode = 0, Payload = new ABParamsResponse { DeviceId = Device.Smbios.EvritraDeviceId }.ToJson() };
        }
    }
}
