/*
 * Handles the Quick Clean set-lock-time request. It converts the requested value to an int and
 * asks the shared agent to start the lock, echoing the request back as the payload.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{
    class SetLockTime
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            Response responseData = new Response
            {
                Type = ResponseType.Object,
                Payload = "",
                ErrorCode = 0,
                ErrorDesc = "Success"
            };

            var capabilityRequest = Serialization<CapabilityRequest>.FromJson(payload);
            // Anything other than a parsed request with the CommandName_SetLockTime key returns
            // the default response, with an empty payload and ErrorCode 0.
            if ((capabilityRequest != null) && capabilityRequest.Key.Equals(QuickCleanConstants.Get.CommandName_SetLockTime))
            {
                // A non-numeric Value throws out of Handle here, before the echo. If a lock is
                // already running, the agent still skips the launch, but the echo is returned
                // anyway.
                var locktime = Convert.ToInt32(capabilityRequest.Value);
                responseData.Payload = capabilityRequest.ToJson();
                QuickCleanAgent.Instannce.SetLockTime(locktime);
            }

            return responseData;   
        }
    }
}
