/*
 * Holds an immutable proxy resolution result: the address, credentials and an any-auth flag.
 * Scheme, host and port are parsed from the address when it is an absolute URI.
 */
using System;

namespace GarneVel.Net.Pqc.Internal
{
    internal sealed class PqcResolvedProxy
    {
        /// <summary>
        /// Shared instance with a null address, so IsEnabled is false.
        /// </summary>
        internal static readonly PqcResolvedProxy Disabled = new PqcResolvedProxy(null);

        internal PqcResolvedProxy(
            string proxyAddress,
            string userName = null,
            string password = null,
            bool useAnyAuth = false)
        {
            ProxyAddress = proxyAddress;
            UserName = userName;
            Password = password;
            UseAnyAuth = useAnyAuth;

            Uri proxyUri;
            // For a null or unparseable address, the scheme, host and port stay null.
            if (Uri.TryCreate(proxyAddress, UriKind.Absolute, out proxyUri))
            {
                ProxyScheme = proxyUri.Scheme;
                ProxyHost = proxyUri.Host;
                ProxyPort = proxyUri.Port;
            }
        }

        internal bool IsEnabled
        {
            // Decided on the raw address string, not on whether it parsed.
            get { return !string.IsNullOrWhiteSpace(ProxyAddress); }
        }

        internal string ProxyAddress { get; }

        internal string ProxyScheme { get; }

        internal string ProxyHost { get; }

        internal int? ProxyPort { get; }

        internal string UserName { get; }

        internal string Password { get; }

        internal bool UseAnyAuth { get; }
    }
}
