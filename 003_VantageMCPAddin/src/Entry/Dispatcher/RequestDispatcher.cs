/*
 * Routes each request to a handler through a two-level lookup: first on the contract name, then on
 * the command name. The handler's response is returned as is. An unknown contract or command pair
 * gets a 404 error response. Any exception thrown during lookup or by the handler becomes an error
 * response carrying the exception's HResult and message, so callers always receive a Response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using GarneVel.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Addin;
using VantageMCPAddin.ContractHandlers;


namespace VantageMCPAddin.Entry.Dispatcher
{
    /// <summary>
    /// Signature that every command handler must match; both handler Handle methods fit it.
    /// </summary>
    public delegate Response CommandHandler(Request payload, Action<Response> progressCallback = null);

    public static class RequestDispatcher
    {
        /// <summary>
        /// Maps contract, then command, to a handler; with the default comparer both keys are
        /// case-sensitive, so "vantagemcp" would not match.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            {
            "VantageMCP", new Dictionary<string, CommandHandler>
            {
                { "Get-AvailableTools", VantageMCPAddin.ContractHandlers.GetAvailableToolsCommand.Handle },
                { "Open-Protocol", VantageMCPAddin.ContractHandlers.OpenProtolCommand.Handle }

            }
            },
        };

        /// <summary>
        /// Directs the request to the correct contract/command.
        /// </summary>
        /// <param name="req">This structure is sent by the caller. We'll direct the request to the proper function based on
        /// contract and command properties</param>
        /// <returns>The response of the matching command, or an error response</returns>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both lookups must succeed; a null Contract or Command makes ContainsKey throw,
                // and the catch below turns that into a response.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                { 
                    return ContractHandlerMap[req.Contract][req.Command](req, progressCallback);
                }
                else
                {
                    // For example, Contract "VantageMCP" with Command "Foo" yields "VantageMCP-Foo
                    // is not supported" with ErrorCode 404, while Type stays Success.
                    return new Response
                    {
                        ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.Success
                    };
                }
            }
            catch (Exception ex)
            {
                // Type is not set here, so it keeps its default value, and the error is carried
                // only by HResult and the message.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }
}
