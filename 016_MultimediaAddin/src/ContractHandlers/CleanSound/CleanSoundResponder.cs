/*
 * Dispatches a contract request by its Command string to the matching method on the
 * CleanSoundAccess singleton, passing the payload and progress callback through and returning that
 * method's Response unchanged.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace MultimediaAddin.ContractHandlers.CleanSound
{
    /// <summary>
    /// Routes incoming contract commands to CleanSoundAccess.
    /// </summary>
    public class CleanSoundResponder
    {
        public static Response HandleCommand(Request request, System.Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("CleanSound: command=" + request.Command);
            LogUtil.Logger.Info("CleanSound: payload=" + request.Payload);

            // Matching is exact and case-sensitive; the payload is logged before dispatch and is
            // not checked here.
            switch (request.Command)
            {
                case "Get-Capability":
                    return CleanSoundAccess.Instance.GetCapability(request.Payload, reportProgress);

                case "Get-AudioProfileState":
                    return CleanSoundAccess.Instance.GetAudioProfileState(request.Payload, reportProgress);

                case "Get-AudioProfileStateChange":
                    return CleanSoundAccess.Instance.GetAudioProfileStateChange(request.Payload, reportProgress);

                case "Set-AudioProfileState":
                    return CleanSoundAccess.Instance.SetAudioProfileState(request.Payload, reportProgress);

                case "Get-CleanSoundConnection":
                    return CleanSoundAccess.Instance.GetCleanSoundConnection(request.Payload, reportProgress);

                case "Reset-AudioProfile":
                    return CleanSoundAccess.Instance.ResetAudioProfile(request.Payload, reportProgress);

                // An unrecognized command is logged and answered with error code 0, "Succeed", an
                // empty payload and the default ResponseType, which is the same shape as a
                // successful reply.
                default:
                    LogUtil.Logger.Info("CleanSound: unknown command: " + request.Command);
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = string.Empty,
                        Type = default(ResponseType)
                    };
            }
        }
    }
}
