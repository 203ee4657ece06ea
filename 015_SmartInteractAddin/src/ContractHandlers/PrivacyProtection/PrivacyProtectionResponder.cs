using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.PayloadTypes.PrivacyProtection;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using static SmartInteractAddin.PayloadTypes.PrivacyProtection.PrivacyProtectionContractConstants;

namespace SmartInteractAddin.ContractHandlers.PrivacyProtection
{
    public static class PrivacyProtectionResponder
    {
        private static readonly Dictionary<string, PRIVACY_PROTECTION_COMMAND> Commands = new Dictionary<string, PRIVACY_PROTECTION_COMMAND>
        {
            { privacyProtectionCommandKey, PRIVACY_PROTECTION_COMMAND.PrivacyProtection },
            { antiPeepingCommandKey, PRIVACY_PROTECTION_COMMAND.AntiPeeping },
            { privacyAlertCommandKey, PRIVACY_PROTECTION_COMMAND.PrivacyAlert },
            { privacyAlertSnoozeCommandKey, PRIVACY_PROTECTION_COMMAND.PrivacyAlertSnooze },
            { screenBlurCommandKey, PRIVACY_PROTECTION_COMMAND.ScreenBlur },
            { privateLoginCommandKey, PRIVACY_PROTECTION_COMMAND.PrivateLogin },
        };

        /// <summary>
        /// Unknown commands give 404 CommandNotSupported; a setting key the contract does not know gives 400 with
        /// the key, after the keys before it were applied.
        /// </summary>
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            Logger.Info("PrivacyProtection handle command " + request.Command);
            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Stage
            };

            switch (request.Command)
            {
                case GetSettings:
                    response.Payload = GetAllSettings().ToJson();
                    break;
                case SetSettings:
                    var settings = JsonConvert.DeserializeObject<PrivacyProtectionRequest>(request.Payload);
                    foreach (var setting in settings.SettingList)
                    {
                        if (!Commands.TryGetValue(setting.Key, out var command))
                        {
                            response.ErrorCode = 400;
                            response.ErrorDesc = "UnknownSetting:" + setting.Key;
                            break;
                        }
                        PrivacyProtectionAgent.GetInstance().SetFeatureStatus(command, setting.Value);
                    }
                    response.Payload = GetAllSettings().ToJson();
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        private static PrivacyProtectionResponse GetAllSettings()
        {
            int ability = valPrivacyProtectionAbility, status = valPrivacyProtectionStatus, antiPeeping = valAntiPeepingStatus,
                alert = valPrivacyAlertStatus, snooze = valPrivacyAlertSnooze, screenBlur = valScreenBlurStatus,
                privateLogin = valPrivateLoginStatus, isCVDSP = valIsCVDSP;
            var agent = PrivacyProtectionAgent.GetInstance();
            agent.GetFeatureCapabilityAndStatus(ref ability, ref status, ref antiPeeping, ref alert, ref snooze, ref screenBlur,
                ref privateLogin, ref isCVDSP);
            var response = new PrivacyProtectionResponse();
            response.SettingList.Add(new Setting { Key = varPrivacyProtectionSupported, Value = ability });
            response.SettingList.Add(new Setting { Key = varPrivacyProtectionStatus, Value = status });
            response.SettingList.Add(new Setting { Key = varAntiPeepingStatus, Value = antiPeeping });
            response.SettingList.Add(new Setting { Key = varPrivacyAlertStatus, Value = alert });
            response.SettingList.Add(new Setting { Key = varPrivacyAlertSnooze, Value = snooze });
            response.SettingList.Add(new Setting { Key = varScreenBlurStatus, Value = screenBlur });
            response.SettingList.Add(new Setting { Key = varPrivateLoginStatus, Value = privateLogin });
            response.SettingList.Add(new Setting { Key = varIsCVDSP, Value = isCVDSP });
            if (isCVDSP == 1)
            {
                response.SettingList.Add(new Setting { Key = varCVShutterStatus, Value = agent.GetCVShutterStatus() });
            }
            return response;
        }
    }
}
