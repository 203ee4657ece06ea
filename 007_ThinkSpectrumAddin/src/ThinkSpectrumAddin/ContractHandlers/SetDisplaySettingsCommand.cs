/*
 * Contract handler that parses a JSON request, applies it through a new DisplaySettingsAgent and
 * returns the result as JSON. It then tells MonitorMgmtAgent, so keep-alive follows whether any
 * setting is still applied.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using ThinkSpectrumAddin.Entry;
using ThinkSpectrumAddin.Entry.Dispatcher;
using ThinkSpectrumAddin.PayloadTypes;
using Evritra.SpectrumCore.Csharp;
using NordeVo.PayloadTypes;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities;
using ThinkSpectrumAddin.ContractHandlers.Agents;

namespace ThinkSpectrumAddin.ContractHandlers
{
    public class SetDisplaySettingsCommand
    {
        public static readonly CommandHandler Handle;
        static SetDisplaySettingsCommand()
        {
            try
            {
                Handle = Handler;
            }
            catch (Exception ex)
            {
            }
        }
     

        public static Response Handler(string payload, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                response = new Response();
                // A null or empty payload returns the failure code with no payload.
                if (string.IsNullOrEmpty(payload))
                {
                    response.ErrorCode = (int)ErrorCode.ContractImplementationFailure;
                    return response;
                }
                // If parsing yields null, the response is returned with neither Payload nor
                // ErrorCode set.
                DisplaySettingsRequestPayload requestPayload = SerializeUtil.Serialization<DisplaySettingsRequestPayload>.FromJson(payload);
                if (requestPayload != null)
                {
                    DisplaySettingsAgent settingsAgent = new DisplaySettingsAgent();
                    CommonResponsePayload resPayload = settingsAgent.SetDisplaySettings(requestPayload);
                    if (resPayload != null)
                    {
                        response.Payload = resPayload.ToJson();
                    }

                    // Runs after the settings are applied, so IsAnySettingsApplied sees the new
                    // state. It also runs when resPayload is null, and its false result is
                    // ignored. If Instance is null, the throw is caught and the response carries a
                    // failure code and an empty payload, although the settings were already
                    // applied.
                    MonitorMgmtAgent.Instance.OnSetCommand();
                }
            }
            catch (Exception ex)
            {
                if(response != null)
                {
                    response.ErrorCode = (int)ErrorCode.ContractImplementationFailure;
                    response.Payload = string.Empty;
                }
            }
            return response;
        }
    }
}
