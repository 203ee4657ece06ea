/*
 * Decides whether launch arguments carry a toast activation that must be forwarded, and if so
 * wraps it in a JSON request sent over RPC. Only a first argument containing ":PARAM?" is
 * considered; it is parsed as a URI, and its path and query are forwarded when the activationType
 * parameter has no value or equals "background". True means forwarding was attempted; parse errors
 * are logged and give false.
 */
using System;
using GarneVel;
using Evritra.VantageService.Utilities;
using System.Linq;
using Newtonsoft.Json;

namespace GarneVel.Utilities
{
    class ToastRedirectHelper
    {
        public static bool RedirectToastMessageIfMatched(string[] args)
        {
            LogUtil.Logger.Info($"method called.");

            // An empty array carries no activation payload.
            if (args.Length == 0)
            {
                return false;
            }

            string arguments = args[0];
            LogUtil.Logger.Info($"method called. parsed argument: {arguments}");
            if (string.IsNullOrWhiteSpace(arguments) ||
                !arguments.Contains(":PARAM?", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            try
            {
                // Only PathAndQuery is kept, dropping scheme and host; text that isn't an absolute
                // URI throws and is caught below.
                Uri uriObj = new Uri(arguments);
                arguments = uriObj.PathAndQuery;


                // Splits on '&' and picks the first piece starting with activationType,
                // case-insensitively. For "x:PARAM?a=1&activationType=background" the pieces are
                // "PARAM?a=1" and "activationType=background", so the second is chosen.
                string targetArg = arguments.Split(new char[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault((string it) => it.StartsWith("activationType", System.StringComparison.InvariantCultureIgnoreCase));
                if (targetArg != null)
                {
                    string[] keyValArr = targetArg.Split(new char[] { '=' }, System.StringSplitOptions.RemoveEmptyEntries);

                    // Length <= 1 covers "activationType=" with no value. The comparison with
                    // background is case-sensitive, so "Background" is not forwarded.
                    if (keyValArr == null || keyValArr.Length <= 1 || keyValArr[1].Equals("background"))
                    {
                        LogUtil.Logger.Info($"Checked this is redirected required message, argument:{arguments}, will forward to GMA");
                        // The push's boolean result is not checked, so true is returned even when
                        // the RPC call failed and was logged.
                        PushToastCallbackToGma(PrepareNotificationInvokedRequest(arguments));
                        LogUtil.Logger.Info($"Toast message processed and forwarded to GMA, argument:{arguments}");
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error($"Exception while processing toast message. ErrMsg:{ex.Message}");
            }

            return false;
        }
       
        private static string PrepareNotificationInvokedRequest(string argument)
        {
            // The argument becomes a single-quoted JSON string inside the payload, and the payload
            // is escaped again as a string value. "abc" gives a payload field holding the text
            // {'arguments':'abc'} rather than a nested object.
            string payload = "{'arguments':" + JsonConvert.ToString(argument, '\'') + "}";
            string request = @"{""contract"":""SystemManagement.Messaging"",""command"":""Forward-MessageInvocation"",""payload"":" + JsonConvert.ToString(payload) + "}";
            return request;
        }

        private static bool PushToastCallbackToGma(string jsonContent)
        {
            try
            {
                LogUtil.Logger.Info($"PushToastCallbackToGma, jsonContent:{jsonContent}");

                const string GmaUploadGuid = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
                // A new client is made for each push; any exception, including one from
                // construction, is logged and returns false.
                RpcClient rpcClient = new RpcClient(GmaUploadGuid);
                var responseContent = rpcClient.MakeRequest(jsonContent, null, null);

                LogUtil.Logger.Info($"PushToastCallbackToGma, response:{responseContent}");

                return true;
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error($"Exception while PopupFreezeBaiYingToastMessage. ErrMsg:{ex.Message}");
                return false;
            }
        }
    }
}
