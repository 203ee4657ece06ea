// Stand-in for the Dolby Vision app's app service (com.dolby.dvappservice of its headless and UI packages): the
// picture mode and the list of modes live in the WinRT device-state file ("dolbyVision"). Commands (key "Command"):
// GetPictureMode -> Data: mode; SetPictureMode (Data: a listed mode) -> Status: OK or Error;
// GetPictureModeList -> Result: count, Entry_1..Entry_n: the modes.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    internal static class DolbyVisionAppService
    {
        public static Func<ValueSet, ValueSet> For(string serviceName, string packageFamilyName) =>
            serviceName == "com.dolby.dvappservice" && packageFamilyName.StartsWith("DolbyLaboratories.DolbyVision", StringComparison.Ordinal)
                ? Handle
                : (Func<ValueSet, ValueSet>)null;

        private static ValueSet Handle(ValueSet message)
        {
            var state = (JObject)WinRTDeviceState.Get("dolbyVision");
            var modes = state["modes"].Select(m => (string)m).ToList();
            var reply = new ValueSet();
            message.TryGetValue("Command", out var command);
            switch (command as string)
            {
                case "GetPictureMode":
                    reply["Data"] = (string)state["mode"];
                    break;
                case "SetPictureMode":
                    message.TryGetValue("Data", out var mode);
                    if (modes.Contains(mode as string))
                    {
                        state["mode"] = (string)mode;
                        WinRTDeviceState.Set("dolbyVision", state);
                        reply["Status"] = "OK";
                    }
                    else
                    {
                        reply["Status"] = "Error";
                    }

                    break;
                case "GetPictureModeList":
                    reply["Result"] = modes.Count;
                    for (var i = 0; i < modes.Count; i++)
                    {
                        reply["Entry_" + (i + 1)] = modes[i];
                    }

                    break;
                default:
                    reply["Status"] = "Error";
                    break;
            }

            return reply;
        }
    }
}
