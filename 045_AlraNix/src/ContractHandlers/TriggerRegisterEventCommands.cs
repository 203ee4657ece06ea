using System;
using AlraNix.Util;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using WidgetShared;
using WidgetShared.Model;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// The widget host asks, with the shared key, that the custom events it shows be subscribed while it runs
    /// and dropped when it quits.
    /// </summary>
    public class TriggerRegisterEventCommands
    {
        public static Response TriggerRegister(string payload, Action<Response> progressCallback = null)
        {
            return Run(payload, RegisterEventHelper.RegisterAllWantedEvent);
        }

        public static Response TriggerUnregister(string payload, Action<Response> progressCallback = null)
        {
            return Run(payload, RegisterEventHelper.UnregisterAllWantedEvent);
        }

        private static Response Run(string payload, Action action)
        {
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            try
            {
                if (TriggerRegisterSpecificEventParameter.FromJson(payload)?.Key != AddinConstant.TriggerRegisterSpecificEventkey)
                {
                    response.ErrorCode = (int)CommandResult.Failed;
                    response.ErrorDesc = "Failed, wrong key.";
                    return response;
                }

                action();
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"[Handle] TriggerRegisterSpecificEvent failed: {e.Message}");
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
            }

            return response;
        }
    }
}
