/*
 * Returns the current mic-mute value, read through the F4 mute agent, with a flag that tells
 * whether it is a recognized value.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;
namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class GetF4MuteKeyStatus
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {

            var messageResponse = new MicMuteGettingsResponse();
            messageResponse.MicMuteValue = GetMicMuteSettings();
            // Initialize's own return value is ignored here. Result is true only for the values 0
            // and 1, so a value of 2 or -1 gives false.
            messageResponse.Result =  messageResponse.MicMuteValue == 0 || messageResponse.MicMuteValue == 1;

            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(messageResponse), ErrorCode = 0, ErrorDesc = "Success" };

        }

        private static int GetMicMuteSettings()
        {
            // Starts at 0, so 0 is what comes back if Initialize does not write through the ref
            // parameter.
            int micMuteValue=0;          
            F4MuteAgent.Instance.Initialize(ref micMuteValue);
            return micMuteValue;

        }
    }
}
