/*
 * Answers contract requests for the BIOS OD setting by calling the native BiosODAgent functions
 * and turning each bool result into a Response. A true result gives ErrorCode 0 and "Succeed", and
 * false gives 1 and "Failed". The native Init runs once, in the static constructor, and its result
 * is cached for GetAbility.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace SmartPanelAddin.ContractHandlers
{
    public class BiosODResponder
    {
        private static bool initRet;
        /// <summary>
        /// A static constructor runs before any static member is first used, so Init has always
        /// been called before the first GetODStatus or SetODStatus.
        /// </summary>
        static BiosODResponder()
        {
            initRet = BiosODAgent.Init();
        }
        ~BiosODResponder()
        {
            BiosODAgent.Uninit();
        }

        public static Response GetAbility(string payload, Action<Response> reportProgress)
        {
            Response retVal = new Response();
            // Reports the cached Init result without calling native code again.
            retVal.ErrorCode = initRet == false ? 1 : 0;
            retVal.ErrorDesc = initRet == true ? "Succeed" : "Failed";
            // Type is Success even on failure, so callers must read ErrorCode or ErrorDesc.
            retVal.Type = ResponseType.Success;
            return retVal;
        }

        public static Response Uninit(string payload, Action<Response> reportProgress)
        {
            bool retVal = BiosODAgent.Uninit();
            Response response = new Response();
            response.ErrorCode = retVal == false ? 1 : 0;
            response.ErrorDesc = retVal == true ? "Succeed" : "Failed";
            response.Type = ResponseType.Success;
            return response;
        }

        public static Response GetODStatus(string payload, Action<Response> reportProgress)
        {
            bool retVal = false;
            bool isOpen = false;
            retVal = BiosODAgent.GetODStatus(ref isOpen);
            Response response = new Response();
            response.ErrorCode = retVal == false ? 1 : 0;
            response.ErrorDesc = retVal == true ? "Succeed" : "Failed";
            // "1" means open and "0" closed; if the native call leaves isOpen unchanged, the
            // payload is "0".
            response.Payload = (isOpen == true ? 1 : 0).ToString();
            response.Type = ResponseType.Success;
            return response;
        }

        public static Response SetODStatus(string payload, Action<Response> reportProgress)
        {
            // A payload of "2" sets open, while "0" or "-1" sets closed; a null or non-numeric
            // payload makes int.Parse throw, and nothing here catches it.
            bool retVal = BiosODAgent.SetODStatus(int.Parse(payload) > 0 ? true : false);
            Response response = new Response();
            response.ErrorCode = retVal == false ? 1 : 0;
            response.ErrorDesc = retVal == true ? "Succeed" : "Failed";
            response.Type = ResponseType.Success;
            return response;
        }

        /// <summary>
        /// Closes OD without building a response.
        /// </summary>
        public static void Reset()
        {
            BiosODAgent.SetODStatus(false);
        }

        public static void Uninstall()
        {
            Reset();
        }
    }
}
