using System;
using Evritra.VantageService.Utilities.Contract;
using WidgetShared;
using WidgetShared.Utilities;

namespace AlraNix.ContractHandlers
{
    /// <summary>
    /// Restarts the widget host on the entry it showed last, as ProcessUtil.RestartWidget starts it (with --Restart):
    /// the new host stops the one running. A host that is missing or fails its signature check is not started, and
    /// the reply says so.
    /// </summary>
    public class RelaunchCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            string entry = new LocalSettingsManager().Read(AddinConstant.WidgetCurrentEntry);
            string arg = $"--entry {(string.IsNullOrEmpty(entry) ? AddinConstant.DefaultEntry : entry)}{(AmoAgent.GetInstance().IsAmo ? " --AMO" : string.Empty)} --Restart";
            if (!ProcessUtil.StartProcess(PathUtil.GetWidgetHostDir(), PathUtil.GetWidgetHostExePath(), arg))
            {
                return new Response { Payload = string.Empty, ErrorCode = (int)CommandResult.Failed, ErrorDesc = "Failed,Start process failed.", Type = ResponseType.Success };
            }
            return new Response { Payload = string.Empty, ErrorCode = (int)CommandResult.Success, ErrorDesc = "Succeed", Type = ResponseType.Success };
        }
    }
}
