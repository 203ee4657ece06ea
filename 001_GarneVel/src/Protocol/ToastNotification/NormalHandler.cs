/*
 * Converts the normalized toast argument into a front-end route URL and always reports it as
 * handled. The argument is encoded the same way as the protocol NormalHandler does it, and the URL
 * falls back to the route root when invalid.
 */
using GarneVel.Config;
using GarneVel.Utilities;
using System.Text;

namespace GarneVel.Protocol.ToastNotification;

internal sealed class NormalHandler : BaseHandler
{
    protected override Tuple<bool, string> HandleNotification()
    {
        var routeRoot = ConfigAgent.RouteRoot;
        var url = routeRoot;
        // After the base normalization Argument is non-empty, so this branch runs for every call
        // made through HandleNotification(string).
        if (Argument is not null)
        {
            url = $"{routeRoot}#/?protocol={Utility.SaltBase64String(Convert.ToBase64String(Encoding.ASCII.GetBytes(Argument)))}";
        }
        if (!Utility.IsValidUrl(url))
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"NormalHandler:HandleNotificationAsync: Invalid url: {url}");
            url = routeRoot;
        }
        return new Tuple<bool, string>(true, url);
    }
}
