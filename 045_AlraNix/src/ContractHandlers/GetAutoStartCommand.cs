/*
 * Reports two auto-start flags as one JSON AutoStartupStatus: the add-in's own per-user setting,
 * and a shell setting fetched over RPC from another service. The setting uses the same key that
 * SetAutoStartCommand writes "Enable" or "Disable" to. The RPC lookup catches its own errors and
 * reports false. Only a failure reading the setting or serializing the result makes the whole
 * response Failed.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using AlraNix.Model;
using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using WidgetShared.Utilities;
using WidgetShared;
using AlraNix.Util;
using Newtonsoft.Json.Linq;
using GarneVel;

namespace AlraNix.ContractHandlers
{
    public class GetAutoStartCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] Get-AutoStart Command Handle begin.");

            Response response = new Response();
            response.Payload = string.Empty;
            response.Type = ResponseType.Success;
            try
            {
                string autoStartupValue = AddinSetting.CurrentUser.Read(AddinConstant.StartUpKey);

                // The comparison is exact and case-sensitive, so a missing key, "Disable" or any
                // other text reads as false.
                AutoStartupStatus autoStartupStatus = new AutoStartupStatus
                {
                    AutoStartup = autoStartupValue == "Enable",
                    ShellAutoStartup = IsShellAutoStartEnabled()
                };

                LogUtil.Logger.Info($"[Handle] Get-AutoStart Command AutoStartup: {autoStartupStatus.AutoStartup}, ShellAutoStartup: {autoStartupStatus.ShellAutoStartup}");

                response.Payload = SerializeUtil.ToJson<AutoStartupStatus>(autoStartupStatus);
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
                LogUtil.Logger.Info("[Handle] Get-AutoStart Command Handle Success.");
            }
            catch (Exception e)
            {
                PayloadTypes.ExceptionResponse exceptionResponse = new PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] Get-AutoStart Command failed error: {e.Message}");
            }

            return response;
        }

        /// <summary>
        /// Sends a SettingsContract/GetAutoStartStatus request to the RPC endpoint with the given
        /// identifier, then reads the "status" field of the JSON payload in the reply.
        /// </summary>
        private static bool IsShellAutoStartEnabled()
        {
            try
            {
                var paramValueForSetting = new { Contract = "SettingsContract", Command = "GetAutoStartStatus", Payload = string.Empty };
                RpcClient client = new RpcClient(@"8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var res = client.MakeRequest(SerializeUtil.ToJson(paramValueForSetting), null, null);
                var addinResp = Response.FromJson(res);

                // Any exception thrown by the request, by Response.FromJson or by JObject.Parse
                // lands in the catch below and gives false.
                var payload = JObject.Parse(addinResp.Payload);
                if (payload.ContainsKey("status"))
                {
                    var value = payload["status"];
                    if (value != null)
                    {
                        // bool.TryParse accepts "true" in any letter case, such as "True". A
                        // non-boolean value such as "1" fails to parse and gives false.
                        return bool.TryParse(value?.ToString(), out var statusValue) && statusValue;
                    }
                }
                // Reached when the payload has no "status" key or its value is null.
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"IsAutoStartEnabled error: {ex.Message}");
            }
            return false;
        }
    }
}
