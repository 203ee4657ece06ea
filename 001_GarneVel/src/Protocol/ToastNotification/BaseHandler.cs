/*
 * Normalizes a toast-notification argument into a lowercase URI-like string before the derived
 * handler runs. The argument keeps its form if it already starts with a recognized scheme;
 * otherwise it is prefixed with evritra-companion:.
 */
namespace GarneVel.Protocol.ToastNotification;

internal class BaseHandler : IToastNotificationHandler
{
    protected string? Argument { get; private set; }

    public Tuple<bool, string> HandleNotification(string argument)
    {
        // The argument must not be null. Lowercasing first lets "Evritra-Vantage3:..." match the
        // lowercase prefixes below.
        Argument = argument.ToLowerInvariant();
        if (!Argument.StartsWith("evritra-vantage3:")
            && !Argument.StartsWith("evritra-companion:")
            && !Argument.StartsWith("evritra-metro-companion:")
            && !Argument.StartsWith("evritra-metro-discovery:"))
        {
            // A bare argument such as "dashboard" becomes "evritra-companion:dashboard".
            Argument = $"evritra-companion:{Argument}";
        }
        return HandleNotification();
    }

    /// <summary>
    /// Returns (handled, url). The base version reports "not handled".
    /// </summary>
    protected virtual Tuple<bool, string> HandleNotification()
    {
        return new Tuple<bool, string>(false, string.Empty);
    }
}
