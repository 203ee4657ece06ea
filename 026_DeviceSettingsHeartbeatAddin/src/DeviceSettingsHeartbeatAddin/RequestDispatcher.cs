/*
 * Routes a contract request to a handler by looking up its contract name, then its command, in a
 * static two-level map. The only registered contract handles enabling and deleting the file
 * assistant tag. An unknown pair gets a 404 reply, and a thrown exception becomes a reply carrying
 * its HResult and message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DeviceSettingsHeartbeatAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using Response = Evritra.VantageService.Utilities.Contract.Response;

namespace DeviceSettingsHeartbeatAddin
{
    [ExcludeFromCodeCoverage]
    public static class RequestDispatcher
    {
        /// <summary>
        /// Handlers take the raw payload string and an optional progress callback that
        /// HandleRequest passes through unchanged.
        /// </summary>
        public delegate Response CommandHandler(string payload,
            Action<Response> progressCallback = null);

        /// <summary>
        /// Outer key is the contract name and inner key the command name; matching is
        /// case-sensitive under the default string comparer.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                ["DeviceSettingsHeartbeat.FileAssistantTag"] = new Dictionary<string, CommandHandler>
                {
                    ["Enable-FileAssistantTag"] = FileAssistantTag.EnableFileAssitantTagHandler,
                    ["Delete-FileAssistantTag"] = FileAssistantTag.DeleteFileAssitantTagHandler,

                },
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.ContainsKey(req.Contract) &&
                    ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                    
                }
                else
                {
                    // Both contract and command must match; a known contract with an unknown
                    // command also gets this reply.
                    return new Response
                    {
                        ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.Result
                    };
                }
            }
            catch (Exception e)
            {
                // Covers handler exceptions and null contract or command keys; Type is left unset
                // here, unlike the 404 reply.
                return new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message
                };
            }
        }
    }
}
