/*
 * Reports whether mic-mute settings exist by calling the F4 mute agent's Initialize.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class GetF4MuteKeyCapability
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            bool isMicMuteSettingsExist = false;
            int micMuteValue = 0;

            // Initialize's return value is the capability; the value it writes into micMuteValue
            // is not used here. A Result of true gives ErrorCode 0, and false gives 1.
            isMicMuteSettingsExist =F4MuteAgent.Instance.Initialize(ref micMuteValue);
            var response = new MicMuteSettingsResponse()
            {
                Result = isMicMuteSettingsExist,
                ErrorCode = isMicMuteSettingsExist ? 0 : 1

            };


            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(response), ErrorCode = 0, ErrorDesc = "Success" };

        }
    }
}
