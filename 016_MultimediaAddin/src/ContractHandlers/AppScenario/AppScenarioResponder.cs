using System;
using System.Linq;
using Evritra.Modern.Contracts.AppScenario;
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.PayloadTypes;

namespace MultimediaAddin.ContractHandlers.AppScenario
{
    /// <summary>
    /// Get-FeatureStatus / Set-FeatureStatus of the app-scenario feature; the setting is "FeatureStatus"
    /// ("True"/"False") in a settings payload.
    /// </summary>
    public class AppScenarioResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            var agent = AppScenarioAgent.GetInstance();
            if (request.Command == AppScenarioContractConstants.Get.CommandNameSetFeatureStatus)
            {
                var status = SettingsPayload.FromJson(request.Payload ?? string.Empty)?.SettingList
                    .SelectMany(l => l.Setting).FirstOrDefault(s => s.Key == "FeatureStatus");
                if (status == null || !bool.TryParse(status.Value, out var enabled))
                {
                    return new Response { ErrorCode = -1, ErrorDesc = "FeatureStatus True or False expected", Type = ResponseType.Final };
                }

                agent.SetFeatureStatus(enabled);
            }

            var response = new SettingsPayload();
            response.SettingList.Add(new SettingList());
            response.SettingList[0].Setting.Add(new Setting { Key = "FeatureStatus", Value = agent.IsFeatureEnabled() ? "True" : "False" });
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = response.ToJson(), Type = ResponseType.Final };
        }
    }
}
