/*
 * Answers the adaptive refresh rate contract commands registered in RequestDispatcher. Each
 * handler delegates to the SEARRAgent singleton and wraps its raw string in a success Response.
 * GetAbility screens the machine first: a whitelisted device family, or a plugin DLL that failed
 * the signature check, gets a fixed ability-0 payload without the plugin being called.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities;
using System;
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Collections.Generic;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers
{
    public class SEARRResponder
    {
        /// <summary>
        /// Whitelist substrings, all lowercase, because IsGamingMachine lowercases the family
        /// before comparing.
        /// </summary>
        private static HashSet<string> _includeFamily;
        static SEARRResponder()
        {
            _includeFamily = new HashSet<string>() { "legion", "loq", "g5000" };
        }

        public static Response GetAbility(string payload, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("GetAbility command ");
            bool isGamingSeries = IsGamingMachine();
            bool _bSigned = SEARRAgent.GetInstance().GetIfSigned();
            string strResponse = string.Empty;
            // Either condition alone is enough to skip the plugin and answer with ability 0.
            if (isGamingSeries == true || _bSigned == false)
            {
                strResponse = @"{""ability"":0,""id"":""F2004"",""items"":{""F2004"":0},""plugin"":""adaptiverereshrate""}";
            }
            else
            {
                strResponse = SEARRAgent.GetInstance().GetAbility();
            }
            // ErrorCode 0 and Success are set whatever the plugin's payload says, so callers must
            // read the status from the payload itself.
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = strResponse, Type = ResponseType.Success };
            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        public static Response get_arr(string payload, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("GetARRState command ");
            string strResponse = SEARRAgent.GetInstance().GetARRState();
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = strResponse, Type = ResponseType.Success };
            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        public static Response set_arr(string payload, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("SetARRState command ");
            // The request payload is passed to the plugin unchanged as the set_arr parameter.
            string strResponse = SEARRAgent.GetInstance().SetARRState(payload);
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = strResponse, Type = ResponseType.Success };
            LogUtil.Logger.Info(response.Payload);
            return response;
        }
        /// <summary>
        /// Returns true when the lowercased SMBIOS family contains any whitelist entry anywhere in
        /// the string, not only as an exact match.
        /// </summary>
        public static bool IsGamingMachine()
        {
            var sInfo = Device.Smbios;
            var deviceFamily = sInfo.Family.ToString().ToLower();
            foreach (var item in _includeFamily)
            {
                if (deviceFamily.Contains(item))
                {
                    LogUtil.Logger.Info("Device family: " + deviceFamily + ", In the whitelist");
                    return true;
                }
            }
            LogUtil.Logger.Info("Device Family : " + deviceFamily + ", Not on the whitelist.");
            return false;
        }
    }
}
