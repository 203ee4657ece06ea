/*
 * Routes each request through a two-level lookup: the contract name selects a command table, and
 * the command name selects the responder's HandleCommand. Only contract and command pairs listed
 * in ContractHandlerMap reach a responder. Other pairs get a 404 response, and any exception
 * becomes a response that carries its HResult and message.
 */
using DolbyAccessAddin.ContractHandlers.DolbyVision;
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using DolbyAccessAddin.ContractHandlers.DolbyVoice;
using DolbyAccessAddin.ContractHandlers.QualcommAudio;

namespace DolbyAccessAddin.Entry.Dispatcher
{
    public static class RequestDispatcher
    {
        // command handler that can dispatch reques to vision or voice contract, and return resultHandler
        public delegate Response CommandHandler(Request request, Action<Response> progressCallback = null, bool bManualTesting = false);

        // handle contract map, frist key is contract , second is command 
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>()
        {
            {
                "DolbyAccess.Voice" ,
                new Dictionary<string, CommandHandler>
            {
                { "Get-Capability", DolbyVoiceResponder.HandleCommand },
                { "Set-Mode", DolbyVoiceResponder.HandleCommand },
                { "Get-Mode", DolbyVoiceResponder.HandleCommand }
            }
            },
            {
                "DolbyAccess.Vision" ,
                new Dictionary<string, CommandHandler>
            {
                { "Get-Capability", DolbyVisionResponder.HandleCommand },
                { "Get-ActiveMode", DolbyVisionResponder.HandleCommand },
                { "Set-ActiveMode", DolbyVisionResponder.HandleCommand }
            }
            },
            {
                "Qualcomm.Audio" ,
                new Dictionary<string, CommandHandler>
            {
                { "Get-Capability", QualcommAudioResponder.HandleCommand },
                { "Get-Status", QualcommAudioResponder.HandleCommand },
                { "Set-Status", QualcommAudioResponder.HandleCommand }
            }
            }
        };

        /// <summary>
        /// Both lookups use the dictionaries' default case-sensitive comparer, so "get-status" does
        /// not match "Get-Status".
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // check if exists handler accoridng to req , then genrate reponse
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    // bManualTesting keeps its default of false. The responder switches on Command
                    // again, so a command listed here but missing from that switch gets the
                    // responder's own 404.
                    return ContractHandlerMap[req.Contract][req.Command](req, progressCallback);
                }

                // Example: Contract "Qualcomm.Audio" with Command "Get-Mode" passes the first
                // check but fails the second, which gives ErrorDesc "Qualcomm.Audio-Get-Mode is
                // not supported".
                return new Response()
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.ACTION
                };
            }
            catch (Exception e)
            {
                // A null Contract or Command makes ContainsKey throw ArgumentNullException, and
                // that exception is handled here.
                LogUtil.Logger.Error("error when hanlde request, message :" + e.Message);
                // Type is left at its default here, unlike the 404 response above.
                return new Response()
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message
                };
            }
        }

    }
}
