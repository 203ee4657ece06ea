using System;
using Evritra.VantageService.Utilities.Contract;
using WidgetShared;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// The protocol that opens the Vantage shell (001) on one of its pages.
    /// </summary>
    public class GetVantageProtocolCommand
    {
        public const string Protocol = "evritra-vantage3:";

        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return new Response { Payload = Protocol, ErrorCode = (int)CommandResult.Success, ErrorDesc = "Succeed", Type = ResponseType.Success };
        }
    }
}
