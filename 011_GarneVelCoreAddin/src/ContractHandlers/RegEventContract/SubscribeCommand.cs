/*
 * Registers registry-change monitoring for each key listed in a JSON payload. It uses one monitor
 * per key path and registry view, obtained from RegMonitorManager.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract
{
    public class SubscribeCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            var subArgs = Serialization<RegistryChangeEventSubArgs>.FromJson(payload);
            // A payload that deserializes to null, or has no key list, skips all work and still
            // returns the completion response.
            if (subArgs?.Keys != null)
            {
                foreach (var sub in subArgs.Keys)
                {
                    try
                    {
                        RegMonitorManager.GetInstance(sub.KeyPath, sub.Is32BitView).Subscribe(sub.ValueName ?? string.Empty);
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info(sub.KeyPath + " is added to monitor.");
                    }
                    catch (Exception ex)
                    {
                        var message = "Try monitor " + sub.KeyPath + " error: " + ex.Message;
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error(message);
                        // Processing stops at the first failing key with error code -1. Keys
                        // handled before it stay subscribed, and later keys are not attempted.
                        return new Response { ErrorDesc = message, ErrorCode = -1 };
                    }
                }
            }
            return new Response { ErrorDesc = "Handle subscribe reg change event complete." };
        }
    }
}
