/*
 * Stores the per-user auto-start choice and registers or unregisters the undelayed session-change
 * event to match. Parsing the payload and applying the setting fail separately. A malformed
 * payload returns Failed with a specific description and an empty payload. An error while applying
 * returns Failed with the exception message as JSON.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using AlraNix.Model;
using Evritra.VantageService.Utilities.SerializeUtil;
using WidgetShared;
using AlraNix.Util;

namespace AlraNix.ContractHandlers
{
    public class SetAutoStartCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] Set-AutoStart Command Handle begin.");
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            // Used as it is when the payload is empty, so Enable keeps whatever value a new
            // AutoStartParameter holds.
            AutoStartParameter param = new AutoStartParameter();
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    param = SerializeUtil.Serialization<AutoStartParameter>.FromJson(payload);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"parser payload error: {e.Message}, payload: {payload} ");
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Set-AutoStart: Failed, invalid payload format.";
                // Type stays Success even though ErrorCode is Failed; callers read the outcome
                // from ErrorCode.
                response.Type = ResponseType.Success;
                return response;
            }
            try
            {
                // "Enable" and "Disable" are the strings GetAutoStartCommand compares against. The
                // setting is written before the event change, so if registration throws, the new
                // value is already stored and the response still says Failed.
                AddinSetting.CurrentUser.Write(AddinConstant.StartUpKey, param.Enable ? "Enable" : "Disable");
                LogUtil.Logger.Info("[Handle] Set-AutoStart Command Handle success.");

                if (param.Enable)
                {
                    RegisterEventHelper.RegisteUndelayedSessionChangeEvent();
                    LogUtil.Logger.Info($"[Handle] Set-AutoStart Command Handle: Enable Auto Start.");
                }
                else
                {
                    RegisterEventHelper.UnregisterUndelayedSessionChangeEvent();
                    LogUtil.Logger.Info($"[Handle] Set-AutoStart Command Handle: Disable Auto Start.");
                }
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
            }
            catch (Exception e)
            {
                AlraNix.PayloadTypes.ExceptionResponse exceptionResponse = new AlraNix.PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] Set-AutoStart Command Handle failed error: {e.Message}");
            }

            return response;
        }
    }
}
