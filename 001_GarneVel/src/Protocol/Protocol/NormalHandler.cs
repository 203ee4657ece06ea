/*
 * Routes the normalized protocol string into the app's front-end route and always reports it as
 * handled. The whole protocol string is ASCII-encoded, Base64-encoded, passed through
 * Utility.SaltBase64String, and appended as the protocol query of the hash route. The call also
 * sets or clears the global DependencyAgent.ForceRefresh flag. If the resulting URL fails
 * validation, it falls back to the bare route root.
 */
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.Utilities;
using System.Text;

namespace GarneVel.Protocol.Protocol;

internal sealed class NormalHandler : BaseHandler
{
    private const string ManualUpgradeProtocol = "evritra-vantage3:dashboard?manual-upgrade=true";

    public override Tuple<bool, string> HandleProtocol()
    {
        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"NormalHandler.HandleProtocol -- Protocol: {Protocol}");

        var routeRoot = ConfigAgent.RouteRoot;
        // Encoding.ASCII replaces non-ASCII characters with '?', so those characters do not
        // survive into the route. A null Protocol encodes as an empty string.
        var url = $"{routeRoot}#/?protocol={Utility.SaltBase64String(Convert.ToBase64String(Encoding.ASCII.GetBytes(Protocol ?? "")))}";

        // The flag is rewritten on every call, so a previous manual-upgrade request does not
        // persist into the next protocol.
        if (!string.IsNullOrWhiteSpace(Protocol) && Protocol.Equals(ManualUpgradeProtocol, StringComparison.InvariantCultureIgnoreCase))
        {
            DependencyAgent.ForceRefresh = true;
        }
        else
        {
            DependencyAgent.ForceRefresh = false;
        }

        if (!Utility.IsValidUrl(url))
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"NormalHandler:HandleProtocol: Invalid url: {url}");
            url = routeRoot;
        }
        return new Tuple<bool, string>(true, url);
    }
}
