/*
 * Contract handler that asks a new DisplaySettingsAgent to reset display settings and returns the
 * agent's payload as JSON.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using ThinkSpectrumAddin.Entry;
using ThinkSpectrumAddin.Entry.Dispatcher;
using ThinkSpectrumAddin.PayloadTypes;

namespace ThinkSpectrumAddin.ContractHandlers
{
    public class ResetDisplaySettingsCommand
    {
        public static readonly CommandHandler Handle;
        /// <summary>
        /// Binds Handle to Handler so the dispatcher can call it through the CommandHandler
        /// delegate.
        /// </summary>
        static ResetDisplaySettingsCommand()
        {
            try
            {
                Handle = Handler;
            }
            catch (Exception ex)
            {
            }
        }
     

        /// <summary>
        /// The payload is not read. A null agent result leaves Payload unset with the default
        /// ErrorCode. An exception gives an empty payload and ContractImplementationFailure.
        /// </summary>
        public static Response Handler(string payload, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                response = new Response();
                DisplaySettingsAgent settingsAgent = new DisplaySettingsAgent();
                DisplaySettingsResponsePayload resPayload = settingsAgent.ResetDisplaySettings();
                if(resPayload != null)
                {
                    response.Payload = resPayload.ToJson();
                }
            }
            catch (Exception ex)
            {
                if(response != null)
                {
                    response.Payload = string.Empty;
                    response.ErrorCode = (int)ErrorCode.ContractImplementationFailure;
                }
            }
            return response;
        }
    }
}
