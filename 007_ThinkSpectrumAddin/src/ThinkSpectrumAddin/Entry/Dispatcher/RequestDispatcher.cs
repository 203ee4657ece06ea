/*
 * Routes each incoming request to a handler by contract name and command name. Handlers that take
 * the payload string sit in a two-level dictionary, built once in the static constructor from
 * OLEDContractConstants. The on-change display-settings command takes the whole request and is
 * handled separately. Anything unmatched gets a 404 protocol error, and any exception becomes an
 * error code and message on the response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ThinkSpectrumAddin.ContractHandlers;
using Evritra.Modern.Contracts.OLED;
using NordeVo.PayloadTypes;
using Evritra.VantageService.Utilities.Contract;

namespace ThinkSpectrumAddin.Entry.Dispatcher
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// The outer key is the contract name and the inner key the command name. Both lookups use
        /// the default case-sensitive string comparison.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap;
        static RequestDispatcher()
        {
            try
            {
                ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
                {
                    [OLEDContractConstants.Get.ContractName] = new Dictionary<string, CommandHandler>
                    {
                        [OLEDContractConstants.Get.CommandNameGetCapability] = GetCapabilityCommand.Handle,
                        [OLEDContractConstants.Get.CommandNameGetDisplaySettings] = GetDisplaySettingsCommand.Handle,
                        [OLEDContractConstants.Get.CommandNameSetDisplaySettings] = SetDisplaySettingsCommand.Handle,
                        [OLEDContractConstants.Get.CommandNameResetDisplaySettings] = ResetDisplaySettingsCommand.Handle,
                    }
                };
            }
            catch (Exception)
            {

            }
        }

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                response = new Response();
                // Both names must match exactly. A null Contract or Command makes ContainsKey
                // throw, and the catch turns that into an error response.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command].Invoke(req.Payload, progressCallback);
                }
                if (req.Contract.Equals(OLEDContractConstants.Get.ContractName) && req.Command.Equals(OLEDContractConstants.Get.CommandNameGetDisplaySettingsOnSystemChange))
                {
                    // Result blocks this thread until the handler returns, which may not happen
                    // until the requested duration ends or the request is cancelled. A handler
                    // exception arrives wrapped in an AggregateException.
                    Response onChangeResponse = Task.Run(() =>
                    {
                        return GetDisplaySettingOnChangeCommand.Handle.Invoke(req,progressCallback);
                    }).Result;
                    // The handler returns null when the request has no cancel handle. The request
                    // then falls through to the not-supported error.
                    if (onChangeResponse != null)
                    {
                        return onChangeResponse;
                    }
                }
                
                if (response != null)
                {
                    // For example, contract "A" with command "B" gives the description "A-B is not
                    // supported" and code 404.
                    response.ErrorDesc = req.Contract + "-" + req.Command + " is not supported";
                    response.ErrorCode = 404;
                    response.Type = ResponseType.ProtocolError;
                }


            }
            catch (Exception ex)
            {
                if (response != null)
                {
                    response.ErrorCode = ex.HResult;
                    response.ErrorDesc = ex.Message;
                }
            }
            return response;

        }
    }
}
