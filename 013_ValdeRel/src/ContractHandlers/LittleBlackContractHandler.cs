using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace ValdeRel.ContractHandlers
{
    public static class LittleBlackContractHandler
    {
        public static Response ErrorResponse = new Response()
        {
            ErrorCode = 404,

            ErrorDesc = "Sorry",
            Type = ResponseType.Shortlived
        };


        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        /// <summary>
        /// Expects JSON with "mtype" and "mlink". Only mtype "tx" opens anything. Any other or
        /// missing mtype still returns success without doing anything.
        /// </summary>
        public static Response LogOnMeeting(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                if (string.IsNullOrEmpty(payload))
                {
                    LogUtil.Logger.Error("Payload is null or empty");
                    return ErrorResponse;
                }    
                LogUtil.Logger.Info("Parameter received");
                // Invalid JSON throws here. The outer catch turns that into ErrorResponse.
                var payloadObjec = JObject.Parse(payload);
                if (payloadObjec == null)
                {
                    LogUtil.Logger.Error("Payload object is null");
                    return ErrorResponse;
                }
                var mType = payloadObjec["mtype"]?.ToString(); ;
                var mLink = payloadObjec["mlink"]?.ToString();
                if (mType == "tx")
                {
                    Uri meetingUri;
                    // Only absolute http or https links are handed to the shell. Other schemes,
                    // such as file paths or custom protocols, are rejected.
                    if (!Uri.TryCreate(mLink, UriKind.Absolute, out meetingUri)
                        || (meetingUri.Scheme != Uri.UriSchemeHttp && meetingUri.Scheme != Uri.UriSchemeHttps))
                    {
                        LogUtil.Logger.Error("Meeting link is not a valid web address");
                        return ErrorResponse;
                    }
                    // Show command 1 opens the link's handler in a normal window. The return value
                    // is not checked.
                    ShellExecute(IntPtr.Zero, "open", meetingUri.AbsoluteUri, "", "", 1);
                }
                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "{}", Type = ResponseType.Shortlived };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred,msg is " + ex.Message);
                return ErrorResponse;
            }   
             
        }
    }
}
