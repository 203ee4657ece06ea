/*
 * Answers the QuickClean remaining-time query. It reads the value from the shared
 * QuickCleanAgent.Instannce and puts its ToString text into a Capability keyed by the
 * time-remaining command name. It returns that Capability JSON-serialized inside a success
 * Response.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{
    class GetTimeRemaining
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var refreshTimer = new Capability();
            refreshTimer.Key = QuickCleanConstants.Get.CommandName_GetTimeRemaining;

            refreshTimer.Value = QuickCleanAgent.Instannce.GetTimeRemaining().ToString();

            // Success and code 0 are fixed; any exception from GetTimeRemaining propagates to the
            // caller rather than becoming an error Response.
            return new Response
            {
                Type = ResponseType.Success,
                Payload = JsonConvert.SerializeObject(refreshTimer),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }
    }
}
