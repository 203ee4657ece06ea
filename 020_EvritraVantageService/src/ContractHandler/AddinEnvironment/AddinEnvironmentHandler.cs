using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.AddinEnvironment
{
    /// <summary>
    /// Contract AddinEnvironment: what an addin host tells the service about its own life cycle (the framework's
    /// AddinEnvironment sends it). The host is found by the caller's process id among the running hosts.
    /// </summary>
    internal static class AddinEnvironmentHandler
    {
        public static Response Handle(Request request)
        {
            var addinName = AddinHostManager.GetAddinNameByPid(request.CallerPid);
            var host = addinName == null ? null : AddinHostManager.GetRunningAddin(addinName);
            if (host == null)
            {
                return new Response
                {
                    ErrorCode = 404,
                    ErrorDesc = $"process {request.CallerPid} is no running addin host",
                    Type = ResponseType.Final
                };
            }

            switch (request.Command)
            {
                case "RequestKeepAlive":
                    host.KeepAlive();
                    break;
                case "CancelKeepAlive":
                    host.CancelAlive();
                    break;
                case "SetIdle":
                    host.SetIdle();
                    break;
                default:
                    return new Response
                    {
                        ErrorCode = 404,
                        ErrorDesc = $"AddinEnvironment has no command {request.Command}",
                        Type = ResponseType.Final
                    };
            }

            return new Response { Payload = addinName, Type = ResponseType.Final };
        }
    }
}
