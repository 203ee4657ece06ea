/*
 * Routes a contract request to the Dolby access layer by its command name and returns that layer's
 * response. HandleCommand logs the command and payload and picks a private wrapper by exact,
 * case-sensitive match. For most commands it logs the response through DolbyHelper and then
 * returns it. Each wrapper forwards the payload and progress callback to the instance returned by
 * DolbyAccess.GetInstance.
 */
using System;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby;
using MultimediaAddin.ContractHandlers.Dolby.DolbyAudio;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace MultimediaAddin.ContractHandlers.Dolby
{
    public class DolbyResponder
    {
        /// <summary>
        /// reportProgress is never invoked here; it is handed on unchanged, so any progress
        /// responses come from DolbyAccess.
        /// </summary>
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            // The command and raw payload are logged before dispatch, including for unknown
            // commands.
            LogUtil.Logger.Info(request.Command);
            LogUtil.Logger.Info(request.Payload);
            // Only an exact string match selects a case; for example, "get-capability" in lower
            // case falls through to default.
            switch (request.Command)
            {
            case "Get-Capability":
                var responseGetCapability = GetCapability(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseGetCapability, "Get-Capability");
                return responseGetCapability;
            case "Get-AudioProfileState":
                var responseGetAudioProfileState = GetAudioProfileState(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseGetAudioProfileState, "Get-AudioProfileState");
                return responseGetAudioProfileState;
            case "Get-AudioProfileStateChange":
                var responseGetAudioProfileStateChange = GetAudioProfileStateChange(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseGetAudioProfileStateChange, "Get-AudioProfileStateChange");
                return responseGetAudioProfileStateChange;
            case "Get-CapabilityMetrics":
                var responseGetMetrics = GetCapabilityMetrics(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseGetMetrics, "Get-CapabilityMetrics");
                return responseGetMetrics;
            case "Set-AudioProfileState":
                var responseSetState = SetAudioProfileState(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseSetState, "Set-AudioProfileState");
                return responseSetState;

            // Handle UWP App Uninstall Event 
            case "Handle-AppUninstall":
                var responseDolbyAppUninstall = HandleAppUninstall(request.Payload, reportProgress);
                DolbyHelper.FormatResponseLogger(responseDolbyAppUninstall, "Handle-AppUninstall");
                return responseDolbyAppUninstall;
            
            // Unlike the other cases, this response is returned without being passed to
            // FormatResponseLogger.
            case "Get-DolbyConnection":
                return GetDolbyConnection(request.Payload, reportProgress);
            // Unknown commands are logged again and answered with a success Result carrying
            // ErrorCode 0 and an empty payload. The caller therefore cannot tell them from a
            // handled command by error code.
            default:
                LogUtil.Logger.Info("default");
                LogUtil.Logger.Info("?????????????????");
                LogUtil.Logger.Info(request.Command);
                LogUtil.Logger.Info(request.Payload);
                return new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = string.Empty,
                    Type = ResponseType.Result
                };
            }
        }
        /// <summary>
        /// Each wrapper uses ?. so that when GetInstance returns null, the wrapper returns null
        /// instead of throwing. HandleCommand then passes that null to FormatResponseLogger and
        /// returns it.
        /// </summary>
        private static Response GetCapability(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.GetCapability(payload, reportProgress);
        }

        private static Response GetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.GetAudioProfileState(payload, reportProgress);
        }
        private static Response GetAudioProfileStateChange(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.GetAudioProfileStateChange(payload, reportProgress);
        }

        private static Response GetCapabilityMetrics(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.GetCapabilityMetrics(payload, reportProgress);
        }

        private static Response SetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.SetAudioProfileState(payload, reportProgress);
        }

        /// <summary>
        /// Forwards the app uninstall event with the payload passed through unparsed.
        /// </summary>
        private static Response HandleAppUninstall(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.HandleAppUninstall(payload, reportProgress);
        }

        /// <summary>
        /// A null result here, like any other result from this wrapper, goes straight back to the
        /// caller without response logging.
        /// </summary>
        private static Response GetDolbyConnection(string payload, Action<Response> reportProgress)
        {
            return DolbyAccess.GetInstance()?.GetDolbyConnection(payload, reportProgress);
        }
    }
}
