/*
 * Handles the request that starts special-key monitoring: it reads a folder path from the JSON
 * payload, gives it to the shared SpecialKeyHelperAgent, starts that agent's folder watch if none
 * is running, and replies with a unicast response whose payload is a serialized CommonResponse.
 */
using System;
using System.Runtime.Caching;
using ThinkKBDAddin.PayloadTypes;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.Contract;
using ThinkKBDAddin.Entry;
using ThinkKBDAddin.Entry.Agents;
using System.ComponentModel.Composition;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class StartSpecialKeyMonitor
    {
        public static Evritra.VantageService.Utilities.Contract.Response Handle(string payload, Action<Evritra.VantageService.Utilities.Contract.Response> progressCallback = null)
        {
            try
            {
                int errorCode = 0;
                bool rebootRequired = false;

                // Malformed JSON throws here, and a payload of JSON null leaves requestPayload
                // null so the next line throws; both end in the catch below.
                StartSpecialKeyMonitorRequest requestPayload = JsonConvert.DeserializeObject<StartSpecialKeyMonitorRequest>(payload);
                // The setter already restarts a running watch on the new folder, so the check
                // below only has to cover the first start.
                SpecialKeyHelperAgent.Instance.SpecialKeyFileDirectory = requestPayload.Path;
                if (!SpecialKeyHelperAgent.Instance.IsMonitorRunning())
                {
                    SpecialKeyHelperAgent.Instance.StartMonitor();
                }

                PayloadTypes.CommonResponse responsePayload = new PayloadTypes.CommonResponse();
                responsePayload.ErrorCode = errorCode.ToString();
                responsePayload.RebootRequired = rebootRequired;
                responsePayload.Result = string.Empty;

                return new Evritra.VantageService.Utilities.Contract.Response()
                {
                    Type = ResponseType.Unicast,
                    Payload = responsePayload.ToJson(),
                    ErrorCode = 0,
                    ErrorDesc = "Success"
                };
            }
            catch (Exception)
            {
                return new Evritra.VantageService.Utilities.Contract.Response()
                {
                    Type = ResponseType.Unicast,
                    Payload = "",
                    ErrorCode = 0,
                    ErrorDesc = "Success"
                };
            }
        }

    }
}
