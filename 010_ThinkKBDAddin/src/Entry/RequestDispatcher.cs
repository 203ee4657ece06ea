using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using ThinkKBDAddin.ContractHandlers.KBDManagerHandler;
using ThinkKBDAddin.ContractHandlers.QuickCleanHandler;
using ThinkKBDAddin.PayloadTypes;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.Entry
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

    public static class RequestDispatcher
    {
        /// <summary>
        /// The id of the request being handled, written with the security info of a launch application.
        /// </summary>
        public static string clientID = string.Empty;

        private static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                [KBDManagerContractConstants.Get.ContractName] = new Dictionary<string, CommandHandler>
                {
                    [KBDManagerContractConstants.Get.CommandNameGetCapabilities] = GetKBDCapability.Handle,
                    [KBDManagerContractConstants.Get.CommandNameGetKBDManagerSettings] = GetKBDManagerSettings.Handle,
                    [nameof(GetF4MuteKeyCapability)] = GetF4MuteKeyCapability.Handle,
                    [nameof(GetF4MuteKeyStatus)] = GetF4MuteKeyStatus.Handle,
                    [nameof(GetHotkeyVOIPSettings)] = GetHotkeyVOIPSettings.Handle,
                    [nameof(StartSpecialKeyMonitor)] = StartSpecialKeyMonitor.Handle,
                    [nameof(EndSpecialKeyMonitor)] = EndSpecialKeyMonitor.Handle,
                    [nameof(DeleteUserDefinedKeyApplication)] = DeleteUserDefinedKeyApplication.Handle,
                },
                [KBDManagerContractConstants.Get.AudioCueContractName] = new Dictionary<string, CommandHandler>
                {
                    [nameof(AudioCueSettings.GetCapability)] = AudioCueSettings.GetCapability,
                    [nameof(AudioCueSettings.GetStatus)] = AudioCueSettings.GetStatus,
                    [nameof(AudioCueSettings.SetStatus)] = AudioCueSettings.SetStatus,
                    [nameof(AudioCueSettings.PlayAudioCues)] = AudioCueSettings.PlayAudioCues,
                },
                [QuickCleanConstants.Get.ContractName] = new Dictionary<string, CommandHandler>
                {
                    [QuickCleanConstants.Get.CommandName_GetIsSupport] = GetIsSupport.Handle,
                    [QuickCleanConstants.Get.CommandName_GetLockState] = GetLockState.Handle,
                    [QuickCleanConstants.Get.CommandName_GetTimeRemaining] = GetTimeRemaining.Handle,
                    [QuickCleanConstants.Get.CommandName_SetLockTime] = SetLockTime.Handle,
                },
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.TryGetValue(req.Contract ?? string.Empty, out var commands) &&
                    commands.TryGetValue(req.Command ?? string.Empty, out var handler))
                {
                    clientID = req.Id ?? string.Empty;
                    return handler(req.Payload, progressCallback);
                }

                return new Response { Type = ResponseType.ProtocolError, ErrorCode = 404, ErrorDesc = req.Contract + "-" + req.Command + " is not supported" };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HandleRequest: " + ex.Message);
                return new Response { Type = ResponseType.ProtocolError, ErrorCode = 500, ErrorDesc = ex.Message };
            }
        }
    }
}
