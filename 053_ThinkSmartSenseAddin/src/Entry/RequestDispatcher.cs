/*
 * Routes each incoming Request to a handler by a two-level lookup, first on the contract name and
 * then on the command name, and returns that handler's Response. Unknown pairs get a 404 Response.
 * Any exception raised during lookup or inside a handler becomes a Response carrying the
 * exception's HResult and message.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;
using ThinkSmartSenseAddin.ContractHandlers;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.Entry
{
    public static class RequestDispatcher
    {
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Built when the class is first used, which also creates the SmartSenseContractConstants
        /// singleton. Both levels use the default string comparer, so names match exactly and
        /// case-sensitively; two entries with the same command string would throw during type
        /// initialization. Get-SmartSenseSetting and Get-NeverMode both route to
        /// SmartSenseCommand.GetCommand.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    SmartSenseContractConstants.Get.ContractName,
                    new Dictionary<string, CommandHandler>
                    {
                        { SmartSenseContractConstants.Get.CommandGetCapabilities, CommonCommand.GetCapabilityCommand},
                        { SmartSenseContractConstants.Get.CommandNameGetICSetting, IntelligentCoolingCommand.GetCommand },
                        { SmartSenseContractConstants.Get.CommandNameSetICSetting, IntelligentCoolingCommand.SetCommand },
                        { SmartSenseContractConstants.Get.CommandNameGetSmartSenseSetting, SmartSenseCommand.GetCommand },
                        { SmartSenseContractConstants.Get.CommandNameGetNeverMode, SmartSenseCommand.GetCommand},
                        { SmartSenseContractConstants.Get.CommandNameSetSmartSenseSetting, SmartSenseCommand.SetCommand },
                        { SmartSenseContractConstants.Get.CommandName_GetHPDSettings, HPDCommand.GetCommand },
                        { SmartSenseContractConstants.Get.CommandName_SetHPDSetting, HPDCommand.SetCommand},
                        { SmartSenseContractConstants.Get.CommandName_GetHPDAdvancedSettings, HPDCommand.GetAdvancedCommand},
                        { SmartSenseContractConstants.Get.CommandName_SetHPDAdvancedSetting, HPDCommand.SetAdvancedCommand},
                        { SmartSenseContractConstants.Get.CommandName_ResetHPDSettings, HPDCommand.ResetHPDCommand}
                    }
                }
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Example: Contract "SystemManagement.SmartSense" with Command "Get-Capability"
                // runs the capability handler with req.Payload; Command "Foo" gives ErrorDesc
                // "SystemManagement.SmartSense-Foo is not supported" with ErrorCode 404.
                return ContractHandlerMap.ContainsKey(req.Contract) &&
                       ContractHandlerMap[req.Contract].ContainsKey(req.Command)
                    ? ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback)
                    : new Response
                    {
                        ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.ResultString
                    };
            }
            catch (Exception ex)
            {
                // A null Contract or Command makes ContainsKey throw, so that case also ends here,
                // as do handler exceptions, instead of reaching the host.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }
}
