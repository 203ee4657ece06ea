/*
 * Answers the hotkey VOIP settings query by putting the agent's capability flag, keyboard version
 * and list of supported applications into one HotkeyVOIPSettingsResponse. The capability and the
 * settings come from two separate HotkeyVOIPAgent instances. ErrorCode is set to 0 whatever they
 * return.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;


namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class GetHotkeyVOIPSettings
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            // The response carries -1 as KeyboardVersion if GetCapabilty does not write a value
            // through the ref parameter.
            int kbdVersion = -1;
            bool capability = GetVoipCapabilty(ref kbdVersion);
            var supportedApps = GetHotkeyVoipSettings();
            //Craft C# data structure into JSON formate commandResponse
            var commandResponse = new HotkeyVOIPSettingsResponse();
            commandResponse.Capability = capability;
            commandResponse.ErrorCode = 0;
            commandResponse.KeyboardVersion = kbdVersion;
            commandResponse.Items.AddRange(supportedApps);
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(commandResponse), ErrorCode = 0, ErrorDesc = "Success" };

        }

        /// <summary>
        /// Returns the agent's capability flag and writes the keyboard version back through
        /// kbdVersion.
        /// </summary>
        public static bool GetVoipCapabilty(ref int kbdVersion)
        {

            HotkeyVOIPAgent hotkeyVoipAgent = new HotkeyVOIPAgent();
            return hotkeyVoipAgent.GetCapabilty(ref kbdVersion);
        }

        private static List<SupportedApp> GetHotkeyVoipSettings()
        {
            HotkeyVOIPAgent hotkeyVoipAgent = new HotkeyVOIPAgent();
            return hotkeyVoipAgent.GetVOIPSettings();
        }
    }
}
