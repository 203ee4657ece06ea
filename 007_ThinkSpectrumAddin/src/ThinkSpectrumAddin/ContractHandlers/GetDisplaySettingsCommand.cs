/*
 * Handles the get-display-settings command. It reads the current settings through
 * DisplaySettingsAgent and returns them as JSON; the request payload is not used.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using ThinkSpectrumAddin.Entry.Dispatcher;
using ThinkSpectrumAddin.PayloadTypes;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace ThinkSpectrumAddin.ContractHandlers
{
    public class GetDisplaySettingsCommand
    {
        public static readonly CommandHandler Handle;

        static GetDisplaySettingsCommand()
        {
            try
            {
                Handle = Handler;
            }
            catch (Exception)
            {

            }
        }

        public static Response Handler(string payload, Action<Response> progressCallback = null)
        {
            Response res = null;
            try
            {
                res = new Response();
                DisplaySettingsResponsePayload dispSettingsResPayload = null;

                DisplaySettingsAgent displaySettingsAgent = new DisplaySettingsAgent();

                // GetDisplaySettings returns null on any core failure. A null here becomes error
                // code 1 with the text "Error" and an empty payload.
                dispSettingsResPayload = displaySettingsAgent.GetDisplaySettings();

                if (dispSettingsResPayload != null)
                {
                    res.Payload = dispSettingsResPayload.ToJson();
                }
                else
                {
                    res.Payload = string.Empty;
                    res.ErrorCode = 1;
                    res.ErrorDesc = "Error";
                }
            }
            catch (Exception)
            {
                // Uses the same error shape as the null case, so callers see one failure form
                // whether the agent returned null or serialization threw.
                res.Payload = string.Empty;
                res.ErrorCode = 1;
                res.ErrorDesc = "Error";

            }
            return res;

        }
    }
}
