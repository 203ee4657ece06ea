using System;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;

namespace ValdeRel.ContractHandlers
{
    /// <summary>
    /// CommonContract: the addin's own information, and the plain replies the other handlers share.
    /// </summary>
    public class CommonContractHandler
    {
        public static Response ErrorResponse => new Response { ErrorCode = 1, ErrorDesc = "Failed", Payload = "{}", Type = ResponseType.Normal };

        public static Response SuccessResponse => new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "{}", Type = ResponseType.Normal };

        /// <summary>
        /// The addin's version, as {"version": "..."}.
        /// </summary>
        public static Response GetInfos(string payload, Action<Response> progressCallback = null)
        {
            var info = new JObject { ["version"] = typeof(CommonContractHandler).Assembly.GetName().Version.ToString() };
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = info.ToString(Newtonsoft.Json.Formatting.None), Type = ResponseType.Normal };
        }
    }
}
