using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using SmartColorAddin.ContractHandlers;

namespace SmartColorAddin.Entry.Dispatcher
{
    /// <summary>
    /// Contract Vantage.SmartEngineColorManager (as the scenario addin calls it); the commands are the handlers' names.
    /// </summary>
    public static class RequestDispatcher
    {
        public const string ContractName = "Vantage.SmartEngineColorManager";

        private static readonly Dictionary<string, CommandHandler> Commands = new Dictionary<string, CommandHandler>
        {
            ["GetAbility"] = SmartColorResponder.GetAbility,
            ["GetIs24H2OrLater"] = SmartColorResponder.GetIs24H2OrLater,
            ["GetColorManagerState"] = SmartColorResponder.GetColorManagerState,
            ["GetColorManagerDetails"] = SmartColorResponder.GetColorManagerDetails,
            ["GetColorManagerType"] = SmartColorResponder.GetColorManagerType,
            ["SetColorManagerState"] = SmartColorResponder.SetColorManagerState,
            ["SetColorManagerStateByScene"] = SmartColorResponder.SetColorManagerStateByScene,
            ["SetToastNotification"] = SmartColorResponder.SetToastNotification,
            ["SwitchDisplayMode2EnbaleColorSync"] = SmartColorResponder.SwitchDisplayMode2EnbaleColorSync,
            ["Jump2SystemSettings"] = SmartColorResponder.Jump2SystemSettings,
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (req.Contract == ContractName && req.Command != null && Commands.TryGetValue(req.Command, out var handler))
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
