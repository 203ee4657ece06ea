/*
 * Removes registry-change monitoring for each key listed in a JSON payload. It resolves the
 * monitor for each key path and registry view through RegMonitorManager.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract
{
    public class UnSubscribeCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            var subArgs = Serialization<RegistryChangeEventSubArgs>.FromJson(payload);
            // Null arguments, a null key array or an empty one all skip the loop. They return the
            // completion response, whose ErrorCode is left at its default.
            if(subArgs?.Keys?.Length > 0 )
            {
                foreach (var sub in subArgs.Keys)
                {
                    try
                    {
                        RegMonitorManager.GetInstance(sub.KeyPath, sub.Is32BitView).Unsubscribe(sub.ValueName ?? string.Empty);
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info(sub.KeyPath + " is removed from monitor.");
                    }
                    catch (Exception ex)
                    {
                        var message = "Try unsubscribe " + sub.KeyPath + " error: " + ex.Message;
                        Evritra.VantageService.Utilities.LogUtil.Logger.Error(message);
                        // The first failing key ends the call with -1. Earlier keys remain
                        // unsubscribed and later ones are untouched.
                        return new Response { ErrorDesc = message, ErrorCode = -1 };
                    }
                }
            }

            return new Response { ErrorDesc = "Handle unsubscribe reg change event complete" };
        }
    }
}
