/*
 * Stops the special-key monitor for the process ID given in the request and reports the agent's
 * outcome in a CommonResponse.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class EndSpecialKeyMonitor
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                int errorCode = 0;
                bool hasRebooted = false;


                // Parse request
                EndSpecialKeyMonitorRequest request = JsonConvert.DeserializeObject<EndSpecialKeyMonitorRequest>(payload);
                // ProcessID goes through Convert.ToInt32 before the call. The agent's true becomes
                // ErrorCode "0" and false becomes "1".
                errorCode = (UserDefinedKeyAgent.Instance.EndSpecialKeyMonitor(Convert.ToInt32(request.ProcessID)) == true) ? 0 : 1;

                CommonResponse commonResponse = new CommonResponse();
                commonResponse.ErrorCode = errorCode.ToString();
                commonResponse.RebootRequired = hasRebooted;
                commonResponse.Result = string.Empty;
                return new Response { Type = ResponseType.Object, Payload = commonResponse.ToJson(), ErrorCode = 0, ErrorDesc = "Success" };
            }
            catch (Exception)
            {
                // Any failure, such as unparsable JSON or a non-numeric ProcessID, yields the bare
                // payload "0" instead of a CommonResponse, and the outer ErrorCode is still 0.
                return new Response { Type = ResponseType.Object, Payload = "0", ErrorCode = 0, ErrorDesc = "Success" };
            }
        }
    }
}
