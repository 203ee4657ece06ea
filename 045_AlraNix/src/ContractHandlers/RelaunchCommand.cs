using System;
using Evritra.VantageService.Utilities.Contract;
using WidgetShared;
using WidgetShared.Utilities;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// Restarts the widget host on the entry it showed last: the new host stops the one running.
    /// </summary>
    public class RelaunchCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            string entry = new LocalSettingsManager().Read(AddinConstant.WidgetCurrentEntry);
            string arg = $"--entry {(string.IsNullOrEmpty(entry) ? AddinConstant.DefaultEntry : entry)}{(AmoAgent.GetInstance().IsAmo ? " --AMO" : string.Empty)}";
            ProcessUtil.RestartWidget(arg, "Relaunch");
            return new Response { Payload = string.Empty, ErrorCode = (int)CommandResult.Success, ErrorDesc = "Succeed", Type = ResponseType.Success };
        }
    }
}
