using System;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.PayloadTypes.OOBE;

namespace GarneVel.CoreAddin.ContractHandlers.OOBEContract
{
    public class QuietPeriodCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return new Response
            {
                ErrorCode = 0, Payload = new QuietPeriodResponse { IsQuietPeriod = OOBETimeCountAgent.IsQuietPeriod() }.ToJson()
            };
        }
    }
}
