/*
 * Static command handlers that wrap SECameraAgent singleton replies in Response objects. Each
 * handler takes the command payload and a progress callback and returns a single Response of type
 * Response. Only GetCameraAbility checks the plugin signature; the other handlers call the agent
 * directly. ErrorCode is 0 in every branch, and the unsigned case is marked only by ErrorDesc
 * "Failed" and a default payload.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;

namespace SmartDisplayAddin.ContractHandlers
{

    public class SECameraResponder
    {

        static SECameraResponder()
        {
        }

        ~SECameraResponder()
        {
        }
        public static Response GetCameraAbility(string payload, Action<Response> reportProgress)
        {
            Logger.Info("GetCameraAbility command ");
            // GetInstance builds the agent on first use, so this call may run the signature check
            // itself.
            Boolean bIsSigned = SECameraAgent.GetInstance().GetIfSigned();
            if (bIsSigned)
            {
                string rsp = SECameraAgent.GetInstance().GetCameraAbility();
                Response response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = rsp,
                    Type = ResponseType.Response
                };
                return response;
            }
            else
            {
                // Default ability JSON with every flag set to 0 under id F2006, returned when the
                // plugin is not signed.
                string defRsp = "{\"ability\":0,\"grey\":0,\"id\":\"F2006\",\"item\":{\"F20061\":0,\"F20062\":0},\"plugin\":\"SECameraPlugin\"}";
                Response response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Failed",
                    Payload = defRsp,
                    Type = ResponseType.Response
                };
                return response;
            }
        }
        /// <summary>
        /// No signature check is made here; the agent's reply becomes the payload as it is.
        /// </summary>
        public static Response GetCameraState(string payload, Action<Response> reportProgress)
        {
            Logger.Info("GetCameraState command ");

            string rsp = SECameraAgent.GetInstance().GetCameraState();
            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = rsp,
                Type = ResponseType.Response
            };
            return response;
        }

        /// <summary>
        /// The command payload is forwarded to the plugin unchanged.
        /// </summary>
        public static Response SetGlareState(string payload, Action<Response> reportProgress)
        {
            Logger.Info("SetGlareState command ");

            string rsp = SECameraAgent.GetInstance().SetGlareState(payload);
            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = rsp,
                Type = ResponseType.Response
            };
            return response;
        }
        /// <summary>
        /// The payload goes to the plugin unchanged, and the reply is reported with ErrorDesc
        /// "Succeed" whatever it contains.
        /// </summary>
        public static Response SetAvatarState(string payload, Action<Response> reportProgress)
        {
            Logger.Info("SetAvatarState command ");

            string rsp = SECameraAgent.GetInstance().SetAvatarState(payload);
            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = rsp,
                Type = ResponseType.Response
            };
            return response;
        }
    }
}
