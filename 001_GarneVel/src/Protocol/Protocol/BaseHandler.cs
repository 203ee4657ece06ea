/*
 * Turns an incoming protocol URI into the normalized string that subclasses route on. The string
 * is lowercased unless the URI explicitly asks to keep its case. HandleProtocol(Uri) stores the
 * result in Protocol and then calls the parameterless virtual overload, which derived handlers
 * override. The base overload reports the URI as unhandled.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace GarneVel.Protocol.Protocol;

internal class BaseHandler : IProtocolHandler
{
    private const string CaseSensitiveTag = "casesensitive";
    public string? Protocol { get; set; }

    public Tuple<bool, string> HandleProtocol(Uri protocol)
    {
        // This cheap substring check on AbsoluteUri is case-sensitive. Only URIs that contain
        // "casesensitive" in lowercase reach the query parsing.
        if (protocol?.AbsoluteUri.Contains(CaseSensitiveTag) == true)
        {
            NameValueCollection queryParams = HttpUtility.ParseQueryString(protocol.Query);

            // The query key must match exactly, but its value is compared case-insensitively.
            // "casesensitive=TRUE" keeps the case, while "casesensitive=yes" still lowercases.
            if (queryParams.AllKeys.Any(x => x == CaseSensitiveTag) && 
                queryParams[CaseSensitiveTag]?.ToLower() == "true")
            {
                Protocol = protocol.OriginalString;

            }
            else
            {
                Protocol = protocol.ToString().ToLowerInvariant();
            }
        }
        else
        {
            // A null URI leaves Protocol null, and the virtual handler still runs.
            Protocol = protocol?.ToString().ToLowerInvariant();
        }

        Evritra.VantageService.Utilities.LogUtil.Logger.Debug($"BaseHandler: Protocol: {Protocol}");

        return HandleProtocol();
    }

    /// <summary>
    /// Returns (handled, url). The base version always reports "not handled" with an empty URL.
    /// </summary>
    public virtual Tuple<bool, string> HandleProtocol()
    {
        return new Tuple<bool, string>(false, string.Empty);
    }
}
