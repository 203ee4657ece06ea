using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.PayloadTypes.Camera;

namespace MultimediaAddin.ContractHandlers.Camera
{
    /// <summary>
    /// Routes SystemManagement.Camera commands to CameraAccess, whose JSON answer is the payload.
    /// </summary>
    public class CameraResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("Camera: command=" + request.Command);
            var access = CameraAccess.Instannce;
            string payload;
            switch (request.Command)
            {
                case CameraCommands.GetCameraPrivacy:
                    payload = access.GetCameraPrivacy(request.Payload);
                    break;
                case CameraCommands.SetCameraPrivacy:
                    payload = access.SetCameraPrivacy(request.Payload);
                    break;
                case CameraCommands.GetCameraBGBlurSettings:
                    payload = access.GetCameraBGBlur(request.Payload);
                    break;
                case CameraCommands.SetCameraBGBlurSettings:
                    payload = access.SetCameraBGBlur(request.Payload);
                    break;
                case CameraCommands.GetCameraCapability:
                    payload = access.GetCameraCapabilities(request.Payload);
                    break;
                case CameraCommands.GetCameraPermission:
                    payload = access.GetCameraPermission(request.Payload);
                    break;
                case CameraCommands.HandleAppUninstall:
                    payload = access.RestoreDefaultAsync(request.Payload);
                    break;
                default:
                    return new Response { ErrorCode = 404, ErrorDesc = request.Command + " is not supported", Type = ResponseType.Final };
            }

            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = payload, Type = ResponseType.Final };
        }
    }
}
