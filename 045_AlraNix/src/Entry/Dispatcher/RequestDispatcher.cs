/*
 * Routes incoming requests to command handlers through a two-level lookup. The contract name
 * selects a command table, and the command name selects a handler that receives the raw payload
 * and the optional progress callback. Each handler builds its own Response. The dispatcher only
 * adds a 404 reply for unknown pairs and turns exceptions that escape a handler or the lookup into
 * a reply.
 */
using Evritra.VantageService.Utilities.Contract;
using AlraNix.Model;
using AlraNix.ContractHandlers;
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Addin;
using WidgetShared;
using static AlraNix.Util.CommonUtil;
using WidgetShared.Utilities;

namespace AlraNix.Entry.Dispatcher
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Keys use the default string comparer, so lookups are case-sensitive:
        /// "BaiyingWidget"/"Enable" reaches EnableCommand.Handle, while "baiyingwidget" does not. A
        /// new command needs an entry whose method fits the CommandHandler signature.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>()
            {
                {
                    "BaiyingWidget",
                    new Dictionary<string, CommandHandler>()
                    {
                        { "Enable",                                 EnableCommand.Handle},
                        { "Disable",                                DisableCommand.Handle},
                        { "Get-AutoStartup",                        GetAutoStartCommand.Handle},
                        { "Set-AutoStartup",                        SetAutoStartCommand.Handle},
                        { "Get-SystemPowerStatus",                  GetSystemPowerStatusCommand.Handle},
                        { "Get-BaiyingWidgetStatus",                GetBaiyingWidgetStatusCommand.Handle},
                        { "Launch-VantageBatteryDetailInfo",        LaunchVantageBatteryDetailInfoCommand.Handle },
                        { "Get-BaiyingWidgetCapability",            GetBaiyingWidgetCapabilityCommand.Handle},
                        { "Get-BaiyingWidgetCapabilityEx",          GetBaiyingWidgetCapabilityExCommand.Handle},
                        { "Get-VantageProtocol",                    GetVantageProtocolCommand.Handle},
                        { "Relaunch",                               RelaunchCommand.Handle},
                        { "Read-WidgetHostStatus",                  WidgetHostStatusCommands.ReadHandle},
                        { "Write-WidgetHostStatus",                 WidgetHostStatusCommands.WriteHandle},
                        { "TriggerRegisterSpecificEvent",           TriggerRegisterEventCommands.TriggerRegister},
                        { "TriggerUnRegisterSpecificEvent",         TriggerRegisterEventCommands.TriggerUnregister},
                    }
                },
            };


        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both keys must exist, and a missing one falls through to the 404 reply. A null
                // Contract or Command makes ContainsKey throw ArgumentNullException, which the
                // catch turns into a reply.
                if (ContractHandlerMap.ContainsKey(req.Contract)
                    && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }
                // Unsupported pairs get ErrorCode 404 but Type Success, with a description such as
                // "BaiyingWidget-Foo is not supported".
                return new Response()
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.Success,
                };
            }
            catch (Exception e)
            {
                // The error code is the exception's HResult and the description is its message;
                // Type and Payload are not set here.
                return new Response()
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message,
                };
            }
        }

    }
}
