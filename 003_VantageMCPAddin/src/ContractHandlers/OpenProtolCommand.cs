/*
 * Opens a URI through the shell's default handler, but only if it passes two separate checks.
 * ValidateProtocol parses the URI and requires either a listed custom scheme or an http/https host
 * that matches a listed pattern. IsProtocolSupported then requires the scheme to be registered in
 * HKEY_CLASSES_ROOT, either as a classic handler key or as a packaged-app protocol. Handle runs
 * the checks in that order and reports launch failures in the response rather than by throwing.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace VantageMCPAddin.ContractHandlers
{
	internal class OpenProtolCommand
	{
        #region Private Members

        /// <summary>
        /// Custom schemes accepted without any host check; the comparison is against the lowercased
        /// scheme, so these entries must stay lowercase.
        /// </summary>
        private static readonly List<string> SupportedProtocols = new List<string>
        {
            "elbevo",
            "byo",
            "evritra-vantage3",
            "ms-settings"
        };

        /// <summary>
        /// Regex patterns matched against the host of http/https links only; the $ anchors the
        /// match to the end of the host name.
        /// </summary>
        private static readonly List<string> SupportedUrls = new List<string>
        {
            @".*\.vendor\.example$"
        };
        #endregion

        #region Public Methods

        /// <summary>
        /// Takes a full URI or a bare scheme and returns true when Windows has a handler registered
        /// for that scheme.
        /// </summary>
        public static bool IsProtocolSupported(string protocol)
        {
            // Lowercases the input and keeps the text before the first colon, so
            // "ms-settings:display" becomes "ms-settings", and input without a colon is used
            // whole.
            protocol = protocol.ToLowerInvariant().Split(':')[0]; 
            if (string.IsNullOrWhiteSpace(protocol))
                return false;

            // A key named after the scheme directly under HKEY_CLASSES_ROOT is the classic
            // protocol registration.
            using (var regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(protocol))
            {
                if (regKey != null)
                    return true;
            }

            // Packaged apps register their protocols under this path instead, so both locations
            // are checked before answering false.
            using (var appxKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Extensions\ContractId\Windows.Protocol\" + protocol))
            {
                if (appxKey != null)
                    return true;
            }

            return false;
        }

        public static bool ValidateProtocol(string protocolUri)
        {
            if (string.IsNullOrWhiteSpace(protocolUri))
                return false;

            // Relative or malformed strings fail to parse here and are rejected.
            if (Uri.TryCreate(protocolUri, UriKind.Absolute, out Uri uri))
            {
                var scheme = uri.Scheme.ToLowerInvariant();
                var isWebLink = scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps;
                if (SupportedProtocols.Contains(scheme) || (isWebLink && SupportedUrls.Any(pattern => Regex.IsMatch(uri.Host, pattern))))
                {
                    return true;
                }
            }
            return false;
        }

        public static Response Handle(Request request, Action<Response> progressCallback = null)
        {
            string protocolUri = request.Payload;
            // Validation runs first; because it rejects null and whitespace, IsProtocolSupported
            // never receives a null string from this path.
            if (ValidateProtocol(protocolUri) && IsProtocolSupported(protocolUri))
            {
                try
                {
                    // Use Process.Start to open the URI with the default protocol handler
                    var startInfo = new ProcessStartInfo(protocolUri)
                    {
                        UseShellExecute = true
                    };
                    // UseShellExecute makes Windows pick the registered handler for the scheme
                    // instead of treating the URI as an executable path.
                    Process.Start(startInfo);

                    return  new Response
                        {
                            Type = ResponseType.Success,
                            Payload = "App launched"
                        };
                }
                catch (Exception ex)
                {
                    // Log
                    LogUtil.Logger.Error($"Failed to open protocol URI: {protocolUri}. Exception: {ex}");
                }
            }

            // A single response covers a failed check and a launch exception alike; it keeps Type
            // Success and signals the failure only through ErrorCode -1.
            return new Response
            {
                Type = ResponseType.Success,
                ErrorCode = -1,
                ErrorDesc = "Open app failed, the app is not installed."
            };
        }
        #endregion
    }
}
