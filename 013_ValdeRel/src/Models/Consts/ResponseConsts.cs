/*
 * Builds Response objects for success and failure using one payload rule. A null payload becomes
 * an empty string, a string is passed through unchanged, and any other object is serialized to
 * JSON. Both builders set Type to Unknown and pass percentage through.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;

namespace ValdeRel.Models.Consts
{
    public class ResponseConsts
    {
        public const string Successed = "Succeed";
        public const string Failed = "Failed";
        public const int FailedCode = -1;

        /// <summary>
        /// Always sets ErrorCode to 0 and ErrorDesc to Successed, which is "Succeed". Callers such
        /// as GlobalSetting.EnvName treat code 0 as success.
        /// </summary>
        public static Response SuccessResponse(object payLoad, int percentage = 0)
        {
            string payloadContent = string.Empty;
            if (payLoad != null)
            {
                // Exact type check, so a string payload such as abc stays abc instead of becoming
                // a quoted JSON string. An object such as new { a = 1 } serializes to {"a":1}.
                if (payLoad.GetType() == typeof(string))
                {
                    payloadContent = payLoad.ToString();
                }
                else
                {
                    payloadContent = JsonConvert.SerializeObject(payLoad);
                }
            }
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = Successed,
                Payload = payloadContent,
                Type = ResponseType.Unknown,
                Percentage = percentage
            };
        }


        /// <summary>
        /// The code and description are stored exactly as given, and nothing requires errorCode to
        /// be nonzero.
        /// </summary>
        public static Response ErrorResponse(int errorCode, string erorDesc, object payLoad, int percentage = 0)
        {
            string payloadContent = string.Empty;
            if (payLoad != null)
            {
                if (payLoad.GetType() == typeof(string))
                {
                    payloadContent = payLoad.ToString();
                }
                else
                {
                    payloadContent = JsonConvert.SerializeObject(payLoad);
                }
            }
            return new Response
            {
                ErrorCode = errorCode,
                ErrorDesc = erorDesc,
                Payload = payloadContent,
                Type = ResponseType.Unknown,
                Percentage = percentage
            };
        }
    }
}
