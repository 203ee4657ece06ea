/*
 * Routes each request to a handler by its contract name, then by its command name, using a fixed
 * two-level table. Unknown pairs, null requests and exceptions all become error Responses instead
 * of thrown exceptions. Several commands in the table share one handler method, and that handler
 * receives the full request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Evritra.VantageService.Utilities.Contract;
using SmartInteractAddin.ContractHandlers.EyeCareMode;
using SmartInteractAddin.ContractHandlers.PrecisionTouchpad;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using SmartInteractAddin.ContractHandlers.PrivacyProtection;
using SmartInteractAddin.ContractHandlers.ZeroTouch;
using SmartInteractAddin.PayloadTypes.EyeCareMode;

namespace SmartInteractAddin.Entry
{
    public static class RequestDispatcher
    { 
        /// <summary>
        /// The shape every table entry must have; the progress callback is optional and can be
        /// null.
        /// </summary>
        public delegate Response CommandHandler(Request request, Action<Response> progressCallback = null);

        /// <summary>
        /// Handle user request.
        /// </summary>
        /// <param name="req">User request.</param>
        /// <param name="progressCallback">Progress callback.</param>
        /// <returns>Responser.</returns>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // A null request gets error code 404 with CompletedWithError, the same code used
                // for an unsupported pair.
                if (req == null)
                {
                    return new Response
                    {
                        ErrorDesc = "Request is null",
                        ErrorCode = 404,
                        Type = ResponseType.CompletedWithError
                    };
                }

                // Both lookups use exact, case-sensitive string keys. For example, Contract
                // "SystemManagement.ZeroTouch" with Command "Get-HPDStatus" reaches
                // ZeroTouchResponder.HandleCommand. With Command "Get-AllSettings", that contract
                // fails, giving "SystemManagement.ZeroTouch-Get-AllSettings is not supported".
                if (ContractHandlerMap.ContainsKey(req.Contract)
                    && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    // The handler's Response is returned unchanged; anything the handler throws is
                    // caught below.
                    return ContractHandlerMap[req.Contract][req.Command].Invoke(req, progressCallback);
                }

                return new Response
                {
                    ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.CompletedWithError
                };
            }
            catch (Exception ex)
            {
                // Also reached when Contract or Command is null, because Dictionary lookups throw
                // ArgumentNullException. The error code is the exception's HResult, and Type is
                // left at its default.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message,
                };
            }
        }

        /// <summary>
        /// Built once when the class is first used. A duplicate key in any initializer would throw
        /// during type initialization and break every request. The same command name, such as
        /// "Set-Settings", can appear under different contracts because each contract has its own
        /// inner dictionary. The eye-care contract and its command names come from
        /// CTempContractConstants.Get.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
                 new Dictionary<string, Dictionary<string, CommandHandler>>
                 {
                     {
                         "SystemManagement.SmartGesture",
                         new Dictionary<string, CommandHandler>
                         {
                             { "Get-AllSettings", SmartGestureResponder.HandleCommand },
                             { "Set-Settings", SmartGestureResponder.HandleCommand },
                         }
                     },
                     {
                         "SystemManagement.PrecisionTouchPad",
                     new Dictionary<string, CommandHandler>
                     {
                         { "Get-PrecisionTouchPad", PrecisionTouchpadResponder.HandleCommand },
                         { "Set-PrecisionTouchPad", PrecisionTouchpadResponder.HandleCommand },
                         { "Get-PrecisionTouchPadOnSystemChange", PrecisionTouchpadResponder.HandleCommand },
                     }
                     },
                     {
                         CTempContractConstants.Get.ContractName,
                         new Dictionary<string, CommandHandler>
                         {
                             { CTempContractConstants.Get.CommandNameGetSettings, ECMContractHandlers.GetAllECMSettingsHandleCommand },
                             { CTempContractConstants.Get.CommandNameSetSettings, ECMContractHandlers.SetECMSettingsCommand },
                             { CTempContractConstants.Get.CommandNameGetCapabilityMetrics, ECMMetricsHandler.GetCapabilityMetrics },
                         }
                     },
                     {
                         "SystemManagement.ZeroTouch",
                         new Dictionary<string, CommandHandler>
                         {
                             { "Get-Settings", ZeroTouchResponder.HandleCommand },
                             { "Set-Settings", ZeroTouchResponder.HandleCommand },
                             { "Get-ExtendCapabilities", ZeroTouchResponder.HandleCommand },
                             { "Get-HPDStatus", ZeroTouchResponder.HandleCommand },
                             { "Set-HPDStatus", ZeroTouchResponder.HandleCommand },
                             { "Get-HPDDistanceDefinition", ZeroTouchResponder.HandleCommand },
                             { "Get-PresenceLeaveWaitTimeVal", ZeroTouchResponder.HandleCommand },
                             { "Get-CapabilityMetrics", ZeroTouchMetricsHandler.GetCapabilityMetrics },
                         }
                     },
                     {
                        "SystemManagement.PrivacyProtection",
                        new Dictionary<string, CommandHandler>
                        {
                            { "Get-AllSettings", PrivacyProtectionResponder.HandleCommand },
                            { "Set-Settings", PrivacyProtectionResponder.HandleCommand },
                            { "Get-CapabilityMetrics", PPMetricsHandler.GetCapabilityMetrics },
                        }
                     }
                 };                  
        /// <summary>
        /// The directory of the file this assembly was loaded from.
        /// </summary>
        private static readonly string BaseFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
    }
}
