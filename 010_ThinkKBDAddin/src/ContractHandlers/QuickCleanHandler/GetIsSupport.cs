/*
 * Answers the Quick Clean support query as a single key/value capability whose value is the
 * agent's boolean as text.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{
    class GetIsSupport
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            Capability cap = new Capability();
            cap.Key = QuickCleanConstants.Get.CommandName_GetIsSupport;
            // bool.ToString gives "True" or "False", capitalized, which is what clients must
            // compare against.
            cap.Value = QuickCleanAgent.Instannce.GetIsSupportQuickClean().ToString();
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(cap), ErrorCode = 0, ErrorDesc = "Success" };
        }

    }
}
