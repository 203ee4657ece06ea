using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Microsoft.Win32;

namespace DeviceSettingsHeartbeatAddin.Entry
{
    /// <summary>
    /// The file-assistant tag: the applicability tag "FileAssistant" among the machine's device tags
    /// (TagInformation.TagLocation), which offers the file assistant on this device. The device filter's hypothesis
    /// group FileAssistantTag sets or deletes it on schedule and session change; the contract does on request.
    /// </summary>
    public static class FileAssistantTag
    {
        internal const string TagName = "FileAssistant";

        private const string TagsKey = @"SOFTWARE\Evritra\ImController\Applicability\Tags";

        public static void UpdateFileAssistantTagByHypothesis()
        {
            bool? offer = Hypothesis.Query("FileAssistantTag");
            LogUtil.Logger.Info($"UpdateFileAssistantTagByHypothesis: {offer?.ToString() ?? "no answer"}");
            if (offer == true)
            {
                SetTag(true);
            }
            else if (offer == false)
            {
                SetTag(false);
            }
        }

        public static Response EnableFileAssitantTagHandler(string payload, Action<Response> progressCallback = null)
        {
            return Reply(SetTag(true));
        }

        public static Response DeleteFileAssitantTagHandler(string payload, Action<Response> progressCallback = null)
        {
            return Reply(SetTag(false));
        }

        private static Response Reply(bool tagged)
        {
            return new Response { Type = ResponseType.Final, Payload = "{\"FileAssistantTag\":" + (tagged ? "true" : "false") + "}" };
        }

        /// <summary>Writes or deletes the tag; answers whether the tag stands afterwards.</summary>
        private static bool SetTag(bool enable)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(TagsKey))
            {
                if (enable)
                {
                    key.SetValue(TagName, "1", RegistryValueKind.String);
                }
                else
                {
                    key.DeleteValue(TagName, false);
                }

                key.Flush();
            }

            return Device.Tag.DeviceTags.ContainsKey(TagName);
        }
    }
}
