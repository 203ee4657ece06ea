using System;
using System.Diagnostics;
using System.Linq;
using CoreAudioApi;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.PayloadTypes;
using Newtonsoft.Json;

namespace MultimediaAddin.ContractHandlers.Microphone
{
    /// <summary>
    /// SystemManagement.Audio: the default microphone's driver settings (mode, keyboard noise suppression 1/0,
    /// voice effect 2 on/1 off, automatic audio optimization 1/0), the mic-mute key, the app promotion flag and
    /// the system sound settings. Settings payloads: {"SettingList":[{"Setting":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class MicrophoneResponder
    {
        private const string PromotionKey = @"Software\Evritra\VantageService\AddinData\MultimediaAddin\Microphone";

        private static readonly string[] SettingKeys = { "KeyboardNoiseSuppression", "VoiceEffect", "AutomaticAudioOptimization" };

        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("Microphone: command=" + request.Command);
            var microphone = new MMDeviceEnumerator().GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eCommunications);
            switch (request.Command)
            {
                case "Get-Capability":
                    return Reply(Capabilities(
                        ("MicrophoneOptimization", microphone.Properties["Modes"] != null),
                        ("SupportedModes", microphone.Properties["Modes"]),
                        ("Microphone-KeyboardNoiseSuppression", microphone.Properties["KeyboardNoiseSuppression"] != null),
                        ("Microphone-VoiceEffect", microphone.Properties["VoiceEffect"] != null),
                        ("Microphone-AutomaticAudioOptimization", microphone.Properties["AutomaticAudioOptimization"] != null)));
                case "Get-MicrophoneSettings":
                    return Reply(Settings(microphone));
                case "Set-MicrophoneSettings":
                    return SetSettings(microphone, request.Payload);
                case "AppPromotionSet":
                    foreach (var setting in Requested(request.Payload))
                    {
                        CommonRequest.WriteRegString(PromotionKey, "AppPromotion-" + setting.Key, setting.Value);
                    }

                    return Reply(string.Empty);
                case "Get-MicMuteCapability":
                    return Reply(Capabilities(("MicMuteKey", microphone.Properties["MicMuteKey"] == "1")));
                case "LaunchSettingPanel":
                    try
                    {
                        Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
                        return Reply(string.Empty);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error("Microphone: LaunchSettingPanel: " + e.Message);
                        return new Response { ErrorCode = -1, ErrorDesc = e.Message, Type = ResponseType.Final };
                    }

                default:
                    return new Response { ErrorCode = 404, ErrorDesc = request.Command + " is not supported", Type = ResponseType.Final };
            }
        }

        /// <summary>
        /// Applies each known setting; a mode the microphone does not offer, a value other than its two states or
        /// an unknown key is refused (ErrorCode -1 in the payload) and the rest still apply.
        /// </summary>
        private static Response SetSettings(MMDevice microphone, string payload)
        {
            var error = 0;
            foreach (var setting in Requested(payload))
            {
                var key = setting.Key.StartsWith("Microphone-") ? setting.Key.Substring("Microphone-".Length) : setting.Key;
                var modes = (microphone.Properties["Modes"] ?? string.Empty).Split(',');
                if (key == "CurrentMode" && modes.Contains(setting.Value))
                {
                    microphone.Properties["Mode"] = setting.Value;
                }
                else if (SettingKeys.Contains(key) && microphone.Properties[key] != null &&
                         (key == "VoiceEffect" ? new[] { "1", "2" } : new[] { "0", "1" }).Contains(setting.Value))
                {
                    microphone.Properties[key] = setting.Value;
                }
                else
                {
                    error = -1;
                }
            }

            var settings = Settings(microphone);
            settings.SettingList[0].Setting.Insert(0, new Setting { Key = "ErrorCode", Value = error.ToString() });
            return Reply(settings);
        }

        private static SettingsPayload Settings(MMDevice microphone)
        {
            var settings = new SettingsPayload { SettingList = { new SettingList() } };
            settings.SettingList[0].Setting.Add(new Setting { Key = "CurrentMode", Value = microphone.Properties["Modes"] == null ? "NotSupported" : microphone.Properties["Mode"] });
            foreach (var key in SettingKeys.Where(k => microphone.Properties[k] != null))
            {
                settings.SettingList[0].Setting.Add(new Setting { Key = "Microphone-" + key, Value = microphone.Properties[key] });
            }

            settings.SettingList[0].Setting.Add(new Setting { Key = "Microphone-DeviceFriendlyName", Value = microphone.DeviceFriendlyName });
            return settings;
        }

        private static Setting[] Requested(string payload) =>
            (string.IsNullOrEmpty(payload) ? null : JsonConvert.DeserializeObject<SettingsPayload>(payload))?.SettingList.SelectMany(l => l.Setting).ToArray()
            ?? new Setting[0];

        private static CapabilityResponse Capabilities(params (string Key, object Value)[] items)
        {
            var response = new CapabilityResponse();
            response.CapabilityList.Add(new CapabilityList());
            response.CapabilityList[0].Capability.AddRange(items.Select(i => new Capability { Key = i.Key, Value = i.Value is bool b ? (b ? "True" : "False") : (string)i.Value ?? string.Empty }));
            return response;
        }

        private static Response Reply(object payload) => new Response
        {
            ErrorCode = 0,
            ErrorDesc = "Succeed",
            Payload = payload as string ?? JsonConvert.SerializeObject(payload),
            Type = ResponseType.Final,
        };
    }
}
