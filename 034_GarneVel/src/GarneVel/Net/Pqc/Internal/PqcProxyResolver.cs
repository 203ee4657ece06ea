/*
 * Turns an IWebProxy into a PqcResolvedProxy for one request URI, giving a proxy address, optional
 * user name and password, and an any-auth flag. Resolve takes a proxy it is given. ResolveSystem
 * and GetSystemProxy build one from a factory, which defaults to WebRequest.GetSystemWebProxy,
 * inside an optional impersonation scope. Both Resolve and ResolveSystem go through
 * ResolveEffectiveProxy. It returns Disabled for a null proxy, a bypassed URI, or a proxy URI that
 * is missing, relative or equal to the request URI. Otherwise it passes the proxy on to credential
 * resolution.
 */
using System;
using System.Net;

namespace GarneVel.Net.Pqc.Internal
{
    internal static class PqcProxyResolver
    {
        /// <summary>
        /// Auth schemes are asked in this order, and the first non-null credential wins.
        /// </summary>
        private static readonly string[] ProxyAuthTypes =
        {
            "Negotiate",
            "NTLM",
            "Digest",
            "Basic",
            string.Empty,
        };

        /// <summary>
        /// Unlike the system path, the caller supplies the proxy, and a null proxy simply yields
        /// Disabled.
        /// </summary>
        internal static PqcResolvedProxy Resolve(Uri requestUri, IWebProxy proxy)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }

            return ResolveEffectiveProxy(requestUri, proxy);
        }

        /// <summary>
        /// When proxyTransform is given, it can replace or wrap the system proxy before resolution;
        /// if it returns null, the result is Disabled.
        /// </summary>
        internal static PqcResolvedProxy ResolveSystem(
            Uri requestUri,
            EnterImpersonationScope enterImpersonationScope,
            Func<IWebProxy, IWebProxy> proxyTransform = null,
            Func<IWebProxy> systemProxyFactory = null)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }

            Func<IWebProxy> factory = systemProxyFactory ?? (Func<IWebProxy>)WebRequest.GetSystemWebProxy;

            // A null delegate means no scope, and using on null disposes nothing. Both creation
            // and resolution run inside the scope, so IsBypassed, GetProxy and the credential
            // lookups also run under it.
            using (enterImpersonationScope == null ? null : enterImpersonationScope())
            {
                IWebProxy proxy = factory();
                if (proxyTransform != null)
                {
                    proxy = proxyTransform(proxy);
                }

                return ResolveEffectiveProxy(requestUri, proxy);
            }
        }

        internal static IWebProxy GetSystemProxy(
            EnterImpersonationScope enterImpersonationScope,
            Func<IWebProxy> systemProxyFactory = null)
        {
            Func<IWebProxy> factory = systemProxyFactory ?? (Func<IWebProxy>)WebRequest.GetSystemWebProxy;

            using (enterImpersonationScope == null ? null : enterImpersonationScope())
            {
                // The scope is disposed on return, so only the creation of the proxy runs under
                // it.
                return factory();
            }
        }

        private static PqcResolvedProxy ResolveEffectiveProxy(Uri requestUri, IWebProxy proxy)
        {
            if (proxy == null)
            {
                return PqcResolvedProxy.Disabled;
            }

            if (proxy.IsBypassed(requestUri))
            {
                return PqcResolvedProxy.Disabled;
            }

            Uri effectiveProxyUri = proxy.GetProxy(requestUri);
            // GetProxy can hand back the request URI itself to mean a direct connection, and that
            // case is treated as no proxy.
            if (!ShouldUseProxy(requestUri, effectiveProxyUri))
            {
                return PqcResolvedProxy.Disabled;
            }

            return ResolveWithCredentials(effectiveProxyUri, proxy);
        }

        private static bool ShouldUseProxy(Uri requestUri, Uri proxyUri)
        {
            if (proxyUri == null || !proxyUri.IsAbsoluteUri)
            {
                return false;
            }

            return Uri.Compare(
                requestUri,
                proxyUri,
                UriComponents.AbsoluteUri,
                UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) != 0;
        }

        /// <summary>
        /// No credential gives the address alone. Default credentials give an empty user and
        /// password with UseAnyAuth. An explicit user or password gives both values with
        /// UseAnyAuth.
        /// </summary>
        private static PqcResolvedProxy ResolveWithCredentials(Uri proxyUri, IWebProxy proxy)
        {
            string proxyAddress = proxyUri.AbsoluteUri;
            ICredentials credentials = proxy.Credentials;
            if (credentials == null)
            {
                return new PqcResolvedProxy(proxyAddress);
            }

            // Default credentials are recognized by reference, so the credentials object itself is
            // checked before any lookup.
            if (IsDefaultCredentials(credentials))
            {
                return new PqcResolvedProxy(proxyAddress, string.Empty, string.Empty, true);
            }

            NetworkCredential credential = TryGetNetworkCredential(credentials, proxyUri);
            if (credential == null)
            {
                return new PqcResolvedProxy(proxyAddress);
            }

            // A lookup on a cache can return the default network credential, so the reference
            // check is repeated on the result.
            if (IsDefaultCredentials(credential))
            {
                return new PqcResolvedProxy(proxyAddress, string.Empty, string.Empty, true);
            }

            string userName = BuildUserName(credential);
            // A credential with neither a usable user name nor a password yields no
            // authentication.
            if (userName.Length == 0 && string.IsNullOrEmpty(credential.Password))
            {
                return new PqcResolvedProxy(proxyAddress);
            }

            return new PqcResolvedProxy(
                proxyAddress,
                userName,
                credential.Password ?? string.Empty,
                true);
        }

        /// <summary>
        /// Falls back to the object itself when no auth type returns a credential and the object is
        /// a NetworkCredential; otherwise it returns null.
        /// </summary>
        internal static NetworkCredential TryGetNetworkCredential(ICredentials credentials, Uri proxyUri)
        {
            foreach (string authType in ProxyAuthTypes)
            {
                NetworkCredential credential = credentials.GetCredential(proxyUri, authType);
                if (credential != null)
                {
                    return credential;
                }
            }

            return credentials as NetworkCredential;
        }

        private static bool IsDefaultCredentials(object credentials)
        {
            return ReferenceEquals(credentials, CredentialCache.DefaultCredentials) ||
                   ReferenceEquals(credentials, CredentialCache.DefaultNetworkCredentials);
        }

        /// <summary>
        /// Whitespace-only user names count as empty. A domain is joined with a backslash, so
        /// domain CORP and user svc give CORP\svc.
        /// </summary>
        internal static string BuildUserName(NetworkCredential credential)
        {
            if (string.IsNullOrWhiteSpace(credential.UserName))
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(credential.Domain))
            {
                return credential.Domain + "\\" + credential.UserName;
            }

            return credential.UserName;
        }
    }
}
