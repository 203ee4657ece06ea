using System;
using AlraNix.Model;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using WidgetShared;
using WidgetShared.Utilities;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// Reads and writes the widget host's own settings by key (the values the host and this addin share).
    /// </summary>
    public class WidgetHostStatusCommands
    {
        public static Response ReadHandle(string payload, Action<Response> progressCallback = null)
        {
            return Run(payload, () =>
            {
                var request = WidgetWidgetStatusSettingRequest.FromJson(payload);
                var settings = new LocalSettingsManager();
                var result = new WidgetWidgetStatusSettingResponse();
                foreach (var key in request.Keys)
                {
                    result.Settings.Add(new WidgetWidgetStatusSetting { Key = key, Value = settings.Read(key) });
                }

                return result.ToJson();
            });
        }

        public static Response WriteHandle(string payload, Action<Response> progressCallback = null)
        {
            return Run(payload, () =>
            {
                var setting = WidgetWidgetStatusSetting.FromJson(payload);
                new LocalSettingsManager().Write(setting.Key, setting.Value);
                return string.Empty;
            });
        }

        private static Response Run(string payload, Func<string> action)
        {
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            try
            {
                response.Payload = action();
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"[Handle] WidgetHostStatus failed, payload: {payload}, error: {e.Message}");
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
            }

            return response;
        }
    }
}
