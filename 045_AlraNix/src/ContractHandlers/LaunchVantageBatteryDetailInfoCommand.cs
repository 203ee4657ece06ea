using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using WidgetShared;
using WidgetShared.Utilities;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// Opens the Vantage shell through its protocol on the page the payload names (the shell's start page when empty).
    /// </summary>
    public class LaunchVantageBatteryDetailInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            string protocol = GetVantageProtocolCommand.Protocol + (payload ?? string.Empty);
            bool started = ProcessUtil.StartProcessByProtocol(protocol);
            LogUtil.Logger.Info($"[Handle] Launch-VantageBatteryDetailInfo {protocol}: {started}");
            return new Response
            {
                Payload = string.Empty,
                Type = ResponseType.Success,
                ErrorCode = (int)(started ? CommandResult.Success : CommandResult.Failed),
                ErrorDesc = started ? "Succeed" : "Failed",
            };
        }
    }
}
