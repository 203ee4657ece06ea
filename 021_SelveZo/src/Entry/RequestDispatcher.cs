using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using SelveZo.ContractHandlers;

namespace SelveZo.Entry
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

    /// <summary>
    /// Contract, then command, to handler. The strings 026 sends name their handlers (Bios.Assistant Get-BiosCapability,
    /// Get-GPUMode, Get-IOControl; SystemManagement.FnCtrlSwap Get-FnCtrlSwap); the other handlers go by their own names.
    /// </summary>
    public static class RequestDispatcher
    {
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    "Bios.Assistant",
                    new Dictionary<string, CommandHandler>
                    {
                        { "Get-BiosCapability", WmiHandler.GetBiosCapability },
                        { "Get-GPUMode", WmiHandler.GetGPUMode },
                        { "Get-IOControl", WmiHandler.GetIOControl },
                        { "SetIOControl", WmiHandler.SetIOControl },
                        { "SetGPUMode", WmiHandler.SetGPUMode },
                        { "GetGPUModeConsumer", WmiHandler.GetGPUModeConsumer },
                        { "SetGPUModeConsumer", WmiHandler.SetGPUModeConsumer },
                        { "GetGPUModeSMB", WmiHandler.GetGPUModeSMB },
                        { "SetGPUModeSMB", WmiHandler.SetGPUModeSMB },
                        { "GetAdvancedGPUMode", WmiHandler.GetAdvancedGPUMode },
                        { "SetAdvancedGPUMode", WmiHandler.SetAdvancedGPUMode },
                        { "GetAdvancedGPUCapbility", WmiHandler.GetAdvancedGPUCapbility },
                        { "GetDDSCapbility", WmiHandler.GetDDSCapbility },
                        { "SetShowDDS", WmiHandler.SetShowDDS },
                        { "GetSuperBoost", WmiHandler.GetSuperBoost },
                        { "SetSuperBoost", WmiHandler.SetSuperBoost },
                        { "CheckBiosPasswordSet", WmiHandler.CheckBiosPasswordSet },
                    }
                },
                {
                    "SystemManagement.FnCtrlSwap",
                    new Dictionary<string, CommandHandler>
                    {
                        { "Get-FnCtrlSwap", WmiHandler.GetFnCtrlSwap },
                        { "SetFnCtrlSwap", WmiHandler.SetFnCtrlSwap },
                    }
                },
            };

        /// <summary>
        /// An unknown contract or command answers 404; a handler's exception answers its HResult and message.
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.TryGetValue(req.Contract ?? string.Empty, out var commands)
                    && commands.TryGetValue(req.Command ?? string.Empty, out var handler))
                {
                    return handler(req.Payload, progressCallback);
                }

                return new Response { ErrorCode = 404, ErrorDesc = req.Contract + "-" + req.Command + " is not supported" };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SelveZo " + req.Contract + "/" + req.Command + " failed: " + ex.Message);
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }
    }
}
