using System;
using AlraNix.PayloadTypes;
using AlraNix.Util;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using WidgetShared;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// The battery as Windows reports it: its flag, charge percentage and remaining time in seconds.
    /// </summary>
    public class GetSystemPowerStatusCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            if (!NativeMethods.GetSystemPowerStatus(out var status))
            {
                LogUtil.Logger.Error("[Handle] GetSystemPowerStatus failed.");
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                return response;
            }

            response.Payload = new GetSysPowerStatusResponse
            {
                BatteryFlag = status.BatteryFlag,
                Percentage = status.BatteryLifePercent,
                RemainingTime = status.BatteryLifeTime,
            }.ToJson();
            response.ErrorCode = (int)CommandResult.Success;
            response.ErrorDesc = "Succeed";
            return response;
        }
    }
}
