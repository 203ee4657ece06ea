/*
 * Routes a request to a handler by contract name and command name. Most commands sit in a nested
 * map and receive only the payload string. The backlight-on-change command needs the whole request
 * for its cancel handle, so it is matched separately and run on a thread-pool task whose Result
 * the caller blocks on. Unknown pairs get a 404 response, and any exception becomes a response
 * carrying its HResult and message.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System.Collections.Generic;
using ThinkKeyboardAddin.ContractHandlers;
using ThinkKeyboardAddin.PayloadTypes;

namespace ThinkKeyboardAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, System.Action<Response> progressCallback = null);
    public delegate Response CommandHandlerOnChange(Request req, System.Action<Response> progressCallback = null);

    public static class RequestDispatcher
    {
        /// <summary>
        /// The outer key is the contract name and the inner key the command name; GetBacklight and
        /// GetAllSettings share one handler, so both return level and status.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
        new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            {
                KeyboardContractConstants.Get.ContractName,
                new Dictionary<string, CommandHandler>
                {
                    {
                        KeyboardContractConstants.Get.CommandNameGetCapabilities,
                        GetCapabilityCommand.Handle
                    },

                    {
                        KeyboardContractConstants.Get.CommandNameGetAllSettings,
                        GetAllSettingsCommand.Handle
                    },
                    {
                        KeyboardContractConstants.Get.CommandNameGetBacklight,
                        GetAllSettingsCommand.Handle
                    },
                    {
                        KeyboardContractConstants.Get.CommandNameSetBacklight,
                        SetBackLightCommand.Handle
                    }
                }
            }
        };


        public static Response HandleRequest(Request req, System.Action<Response> progressCallback = null)
        {
            try 
            { 
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                { 
                    // The map is checked first, so a command added to it would take precedence
                    // over the special case below.
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // This is the Keyboard: GetBacklightOnSystemChange command.
                // It is not part of the handler map, so the request is handled manually.
                else if (req.Contract.Equals(KeyboardContractConstants.Get.ContractName) &&
                   req.Command.Equals(KeyboardContractConstants.Get.CommandNameGetBacklightOnSystemChange))
                {
                    // How to wait for an async task to finish in a synchronous function:
                    // https://stackoverflow.com/a/17006367
                    return System.Threading.Tasks.Task.Run(() => GetSettingsOnChangeCommand.Handle(req, progressCallback)).Result;
                }

                return new Response { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Unknown };
            }
            catch(System.Exception ex)
            {
                // A null Contract or Command also ends here, because ContainsKey or Equals throws.
                // An exception inside the task arrives wrapped in an AggregateException, whose
                // HResult and message are returned.
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message};
            }
        }
    }
}
