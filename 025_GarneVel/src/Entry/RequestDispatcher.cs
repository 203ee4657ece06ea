using System;
using System.Collections.Generic;
using System.Diagnostics;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.SystemUpdateAddin.Entry
{
    public delegate Response CommandHandler(string payload, uint sessionId, string clientId, Action<Response> progressCallback);

    /// <summary>
    /// Contract SystemOptimization.SystemUpdate. Command names are the agent's capability list and ContractConstants;
    /// Get-FreeDiskSpace and Get-GroupPolicyInfo as the issue names them; the other handlers answer under their own
    /// method names.
    /// </summary>
    public static class RequestDispatcher
    {
        private static RequestResponder Responder => RequestResponder.GetInstance();

        private static readonly ContractConstants Names = ContractConstants.Get;

        public static readonly Dictionary<string, CommandHandler> CommandHandlerMap = new Dictionary<string, CommandHandler>
        {
            { Names.CommandNameGetAvailableUpdates, (p, s, c, cb) => Responder.GetAvailableUpdates(p, s, c, cb) },
            { Names.CommandNameDownloadAndInstallUpdates, (p, s, c, cb) => Responder.DoDownloadAndInstallUpdates(p, s, c, cb) },
            { Names.CommandNameControlUpdateProgress, (p, s, c, cb) => Responder.ControlUpdateProgress(p, s, c, cb) },
            { Names.CommandNameSetProxy, (p, s, c, cb) => Responder.SetProxy(p, s, c, cb) },
            { Names.CommandNameSetUNCCredential, (p, s, c, cb) => Responder.SetUNCCredential(p, s, c, cb) },
            { Names.CommandNameGetCriticalUpdateNumber, (p, s, c, cb) => Responder.GetCriticalUpdateNumber(p, s, c, cb) },
            { Names.CommandNameGetUpdateSchedule, (p, s, c, cb) => Responder.GetScheduler(p, s, c, cb) },
            { Names.CommandNameSetUpdateSchedule, (p, s, c, cb) => Responder.SetScheduler(p, s, c, cb) },
            { Names.CommandNameGetUpdateParameters, (p, s, c, cb) => Responder.GetUpdateParameters(p, s, c, cb) },
            { Names.CommandNameGetUpdateHistory, (p, s, c, cb) => Responder.GetUpdateHistory(p, s, c, cb) },
            { Names.CommandNameGetMostRecentUpdateInfo, (p, s, c, cb) => Responder.GetMostRecentUpdateInfo(p, s, c, cb) },
            { Names.CommandNameExitWindows, (p, s, c, cb) => Responder.Do_ExitWindows(p, s, c, cb) },
            { Names.CommandNameSetIgnoredUpdates, (p, s, c, cb) => Responder.SetIgnoredUpdates(p, s, c, cb) },
            { Names.CommandNameGetIgnoredUpdates, (p, s, c, cb) => Responder.GetIgnoredUpdates(p, s, c, cb) },
            { Names.CommandNameDoUnloadPlugin, (p, s, c, cb) => Responder.Do_UnloadPlugin(p, s, c, cb) },
            { Names.CommandNameCommonDownloadAndInstall, (p, s, c, cb) => Responder.DoDownloadAndInstallApplication(p, s, c, cb) },
            { Names.CommandNameDeleteHisotryItems, (p, s, c, cb) => Responder.DeleteHistoryItems(p, s, c, cb) },
            { Names.CommandNameInsertHistoryItems, (p, s, c, cb) => Responder.InsertHistoryItems(p, s, c, cb) },
            { "Get-FreeDiskSpace", (p, s, c, cb) => Responder.GetFreeDiskSpace(p, s, c, cb) },
            { "Get-GroupPolicyInfo", (p, s, c, cb) => Responder.GetGroupPolicyInfo(p, s, c, cb) },
            { "LaunchUwp", (p, s, c, cb) => Responder.LaunchUwp(p, s, c, cb) },
            { "RebootNow", (p, s, c, cb) => Responder.RebootNow(p, s, c, cb) },
            { "GetCapability", (p, s, c, cb) => Responder.GetCapability(p, s, c, cb) },
            { "GetDockInfo", (p, s, c, cb) => Responder.GetDockInfo(p, s, c, cb) },
            { "GetAvailableFirmware", (p, s, c, cb) => Responder.GetAvailableFirmware(p, s, c, cb) },
            { "GetSchedulerV2", (p, s, c, cb) => Responder.GetSchedulerV2(p, s, c, cb) },
            { "SetSchedulerV2", (p, s, c, cb) => Responder.SetSchedulerV2(p, s, c, cb) },
            { "GetStatus", (p, s, c, cb) => Responder.GetStatus(p, s, c, cb) },
            { "SetIgnoredDriver", (p, s, c, cb) => Responder.SetIgnoredDriver(p, s, c, cb) },
            { "DoAutoUpdate", (p, s, c, cb) => Responder.DoAutoUpdate(p, s, c, cb) },
            { "DoRollbackUpdate", (p, s, c, cb) => Responder.DoRollbackUpdate(p, s, c, cb) },
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            if (req?.Contract != Names.ContractName || req.Command == null || !CommandHandlerMap.TryGetValue(req.Command, out var handler))
            {
                return new Response { ErrorCode = 404, ErrorDesc = $"Unknown command: {req?.Contract}/{req?.Command}" };
            }

            return handler(req.Payload, (uint)Process.GetCurrentProcess().SessionId, req.ClientId, progressCallback);
        }
    }
}
