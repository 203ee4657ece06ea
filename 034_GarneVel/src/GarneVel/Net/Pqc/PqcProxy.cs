/*
 * Resolves which proxy a URI would use, either the system proxy, optionally under an impersonation
 * scope, or a supplied IWebProxy, both through PqcProxyResolver. ToInfo converts the result into a
 * PqcProxyInfo, or into null when no proxy is enabled. PqcProxyInfo keeps the raw address and
 * credentials and also splits the address into scheme, host and port when it parses as an absolute
 * URI.
 */
using System;
using System.Net;
using GarneVel.Net.Pqc.Internal;

namespace GarneVel.Net.Pqc
{
    public static class PqcProxy
    {
        public static PqcProxyInfo Resolve(Uri requestUri)
        {
            return Resolve(requestUri, (EnterImpersonationScope)null);
        }

        public static PqcProxyInfo Resolve(Uri requestUri, EnterImpersonationScope enterImpersonationScope)
        {
            // No credential wrapper and no fourth argument are passed, so the system proxy is
            // returned as the resolver finds it.
            return ToInfo(PqcProxyResolver.ResolveSystem(EnsureUri(requestUri), enterImpersonationScope, null, null));
        }

        public static PqcProxyInfo Resolve(Uri requestUri, IWebProxy proxy)
        {
            return ToInfo(PqcProxyResolver.Resolve(EnsureUri(requestUri), proxy));
        }

        private static Uri EnsureUri(Uri requestUri)
        {
            return requestUri ?? throw new ArgumentNullException(nameof(requestUri));
        }

        private static PqcProxyInfo ToInfo(PqcResolvedProxy resolved)
        {
            // Callers test the return for null rather than checking a flag.
            if (!resolved.IsEnabled)
            {
                return null;
            }

            return new PqcProxyInfo(
                resolved.ProxyAddress,
                resolved.UserName,
                resolved.Password);
        }
    }

    public sealed class PqcProxyInfo
    {
        internal PqcProxyInfo(string address, string userName, string password)
        {
            Address = address;
            UserName = userName;
            Password = password;

            // An address that is not an absolute URI leaves Scheme, Host and Port null; one
            // without an explicit port gets the scheme's default port from Uri.
            if (Uri.TryCreate(address, UriKind.Absolute, out Uri parsed))
            {
                Scheme = parsed.Scheme;
                Host = parsed.Host;
                Port = parsed.Port;
            }
        }

        public string Address { get; }

        public string Scheme { get; }

        public string Host { get; }

        public int? Port { get; }

        public string UserName { get; }

        public string Password { get; }
    }
}
