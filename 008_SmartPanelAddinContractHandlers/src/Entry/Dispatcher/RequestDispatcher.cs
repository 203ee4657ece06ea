using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using SmartPanelAddin.ContractHandlers;

namespace SmartPanelAddin.Entry.Dispatcher
{
    /// <summary>
    /// No caller names the panel addin's strings: each responder is a contract under its own name, each handler a
    /// command under its method name.
    /// </summary>
    public static class RequestDispatcher
    {
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                [nameof(TconColorResponder)] = new Dictionary<string, CommandHandler>
                {
                    [nameof(TconColorResponder.GetAbility)] = TconColorResponder.GetAbility,
                    [nameof(TconColorResponder.GetIs24H2OrLater)] = TconColorResponder.GetIs24H2OrLater,
                    [nameof(TconColorResponder.GetColorManagerState)] = TconColorResponder.GetColorManagerState,
                    [nameof(TconColorResponder.SetColorManagerState)] = TconColorResponder.SetColorManagerState,
                },
                [nameof(BiosODResponder)] = new Dictionary<string, CommandHandler>
                {
                    [nameof(BiosODResponder.GetAbility)] = BiosODResponder.GetAbility,
                    [nameof(BiosODResponder.GetODStatus)] = BiosODResponder.GetODStatus,
                    [nameof(BiosODResponder.SetODStatus)] = BiosODResponder.SetODStatus,
                    [nameof(BiosODResponder.Uninit)] = BiosODResponder.Uninit,
                },
                [nameof(SmartAttentionResponder)] = new Dictionary<string, CommandHandler>
                {
                    [nameof(SmartAttentionResponder.GetAttentionCommand)] = SmartAttentionResponder.GetAttentionCommand,
                    [nameof(SmartAttentionResponder.SetAttentionStatusCommand)] = SmartAttentionResponder.SetAttentionStatusCommand,
                    [nameof(SmartAttentionResponder.SetAttentionDelayCommand)] = SmartAttentionResponder.SetAttentionDelayCommand,
                },
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (req.Contract != null && req.Command != null && ContractHandlerMap.TryGetValue(req.Contract, out var commands)
                    && commands.TryGetValue(req.Command, out var handler))
                {
                    return handler(req.Payload, progressCallback);
                }

                return new Response { ErrorCode = 404, ErrorDesc = req.Contract + "-" + req.Command + " is not supported", Type = ResponseType.Unknown };
            }
            catch (Exception e)
            {
                return new Response { ErrorCode = e.HResult, ErrorDesc = e.Message, Type = ResponseType.Final };
            }
        }
    }
}
