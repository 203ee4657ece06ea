using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.ConfigService;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.DependencyHandler
{
    /// <summary>
    /// Contract Dependency, sent by the desktop shell: "Attach" and "Detach" count the caller as a connected client
    /// or no more (addins end when the last client leaves), "Is-Ready" tells whether the service has started and its
    /// version, "TriggerInstall" asks for the pending update to be installed now.
    /// </summary>
    internal static class DependencyContractResponder
    {
        public static Response HandleContract(string command, string payload, uint callerPid)
        {
            switch (command)
            {
                case "Attach":
                    VantageClientHelper.AddClient(callerPid);
                    break;
                case "Detach":
                    VantageClientHelper.RemoveClient(callerPid);
                    break;
                case "Is-Ready":
                    // Requests reach the dispatcher only once the service has initialised.
                    return new Response
                    {
                        Payload = new JObject { ["isReady"] = true, ["installedSvcVersion"] = VantageSvcVersionDetector.GetVantageSvcVersion() }
                            .ToString(Newtonsoft.Json.Formatting.None),
                        Type = ResponseType.Final
                    };
                case "TriggerInstall":
                    UpdateManager.TriggerInstall();
                    break;
                default:
                    return new Response
                    {
                        ErrorCode = 404,
                        ErrorDesc = $"Dependency has no command {command}",
                        Type = ResponseType.Final
                    };
            }

            return new Response { Type = ResponseType.Final };
        }
    }
}
