using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using DeviceSettingsHeartbeatAddin.Model;

namespace DeviceSettingsHeartbeatAddin.Entry
{
    /// <summary>
    /// Asks the device filter (Utilities.DeviceFilter calc) for a hypothesis group, as the heartbeat's own checks do.
    /// </summary>
    internal static class Hypothesis
    {
        /// <summary>True or false as the filter answers; null when it gives no boolean answer or cannot be asked.</summary>
        internal static bool? Query(string group)
        {
            try
            {
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{\"var\": \"HypothesisGroups." + group + "\"}"
                };
                var reply = Response.FromJson(new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson()));
                var result = reply?.Payload == null ? null : DevFilterResponse.FromJson(reply.Payload)?.Result;
                return result != null && bool.TryParse(result.ToString(), out bool value) ? value : (bool?)null;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Hypothesis {group}: {ex.Message}");
                return null;
            }
        }
    }
}
