using Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading;

namespace SmartInteractAddin.ContractHandlers.PrecisionTouchpad
{
    /// <summary>
    /// The precision touchpad switch: support comes from the service's WMI contract, the status (1 on, 0 off) is
    /// the user's touchpad setting "Enabled" under the system's PrecisionTouchPad\Status key.
    /// </summary>
    public static class PrecisionTouchpadResponder
    {
        private const string StatusKey = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status";
        private const string StatusValue = "Enabled";

        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            Logger.Info("PrecisionTouchpad handle command " + request.Command);
            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Stage
            };

            switch (request.Command)
            {
                case ContractConstants.GetSettings:
                    response.Payload = new ResponsePayload(IsSupported(), GetStatus()).ToJson();
                    break;
                case ContractConstants.SetSettings:
                    var set = Serialization<SetRequestPayload>.FromJson(request.Payload);
                    using (var key = Registry.CurrentUser.CreateSubKey(StatusKey))
                    {
                        key.SetValue(StatusValue, set.Status, RegistryValueKind.DWord);
                    }
                    response.Payload = new ResponsePayload(IsSupported(), GetStatus()).ToJson();
                    break;
                case ContractConstants.GetSettingsSystemChange:
                    // Waits up to duration milliseconds for the status to change (from the system or the user), then
                    // answers the status of that moment.
                    var duration = string.IsNullOrEmpty(request.Payload) ? 0 : Serialization<GetSystemChangePayload>.FromJson(request.Payload).Duration;
                    var before = GetStatus();
                    var watch = Stopwatch.StartNew();
                    while (GetStatus() == before && watch.ElapsedMilliseconds < duration)
                    {
                        Thread.Sleep(100);
                    }
                    response.Payload = new ResponsePayload(IsSupported(), GetStatus()).ToJson();
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        private static int GetStatus()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(StatusKey))
            {
                return key?.GetValue(StatusValue) is int status ? status : 0;
            }
        }

        /// <summary>Asks the service (contract SystemManagement.WMI); no answer means not supported.</summary>
        private static bool IsSupported()
        {
            try
            {
                var request = new Request { Contract = ContractConstants.ContractNameSupport, Command = ContractConstants.GetSupport, Payload = string.Empty };
                var reply = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson(), null, null);
                var response = reply == null ? null : Serialization<Response>.FromJson(reply);
                return response != null && response.ErrorCode == 0 && Serialization<ResponseSupportPayload>.FromJson(response.Payload).Support();
            }
            catch (Exception e)
            {
                Logger.Error("PrecisionTouchpad support: " + e.Message);
                return false;
            }
        }
    }
}
