/*
 * Pins the TLS certificate of an HTTPS URL. A filter captures the server certificate blob and
 * rejects the connection; the certificate's public key is hashed with SHA-256, and the Base64 hash
 * is checked against a list made of one built-in entry plus values from online config.
 * ValidateCertificate returns true when pinning is switched off in config, and false unless the
 * user agreed to internet use. FetchCertAsync starts the whitelist fetch that
 * ValidateUrlSecurityAsync later awaits, so FetchCertAsync must run first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GarneVel.Features.Metrics;
using GarneVel.Config;
using Windows.Web.Http.Filters;
using WinRT;
using HttpClient = Windows.Web.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using Uri = System.Uri;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using GarneVel.Features.Network;
using GarneVel.InjectionObject;
using Evritra.VantageService.Utilities;

namespace GarneVel.Utilities
{
    public class CertValidator
    {
        /// <summary>
        /// Assigned in FetchCertAsync and awaited in ValidateUrlSecurityAsync, so fetching the
        /// whitelist overlaps with downloading the certificate.
        /// </summary>
        private Task<List<string>> _fetchCertHashWhiteListTask;
        public async Task<bool> ValidateCertificate(string url, int timeout)
        {
            // Disposed on every return path, including the early pass-through. Its lambda stores
            // current Unix milliseconds minus AppStartTime as the cert-pin time.
            using var pingStopWatch = new DisposeAction(() =>
                VantageAPI.Instance.StartUpInfo.CertpinTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() - VantageAPI.Instance.StartUpInfo.AppStartTime);
            if (ConfigAgent.IsCertPingOff)
                return true;
            // Because of the && order, no network check or certificate fetch happens unless the
            // user has agreed to internet use.
            return CtaTagDetector.UserAgreeInternet && await ValidateUrlSecurityAsync(url, timeout);
        }

        private async Task<X509Certificate2> FetchCertAsync(string url, int timeout)
        {
            // The whitelist fetch starts before the argument checks, so it is already running even
            // when this method then throws for a null or non-HTTPS URL.
            _fetchCertHashWhiteListTask = GetCertHashWhiteList();
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            Uri theUri = new Uri(url);
            // Only https passes; other schemes throw, and the caller's catch turns that into a
            // false result.
            if (theUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new Exception("SecureRequester: URI used is not expected.  Response: " + url);
            }

            byte[] certBinary = null;

            using var HttpFilter = new HttpBaseProtocolFilter();
            HttpFilter.CacheControl.ReadBehavior = Windows.Web.Http.Filters.HttpCacheReadBehavior.NoCache;
            // The handler copies the certificate blob and then rejects validation, so the request
            // is expected to fail; only the captured certificate is used.
            HttpFilter.ServerCustomValidationRequested += (HttpBaseProtocolFilter sender, HttpServerCustomValidationRequestedEventArgs args) =>
            {
                certBinary = args.ServerCertificate.GetCertificateBlob().ToArray();
                args.Reject();
            };

            using (HttpClient httpclient = new HttpClient(HttpFilter))
            {
                try
                {
                    // The request races a delay of timeout milliseconds, and exceptions from the
                    // rejected connection fall into the empty catch.
                    Task<string> t = httpclient.GetStringAsync(new Uri(url)).AsTask();
                    Task delay = Task.Delay(timeout);
                    await Task.WhenAny(t, delay);
                }
                catch { }
            }

            // If the handler never fired in time, certBinary is still null and this constructor
            // throws; ValidateUrlSecurityAsync catches that and returns false.
            return new X509Certificate2(certBinary);
        }

        private async Task<bool> CountTimeout(int timeout)
        {
            await Task.Delay(timeout);
            return true;
        }

        private string GetCertHashVal(X509Certificate2 certificate)
        {
            // A null certificate gives an empty string, which the whitelist never holds because
            // blank entries are filtered out and the built-in one is non-empty.
            if (certificate == null)
            {
                return string.Empty;
            }
            // Only the public key is hashed, so a renewed certificate keeping the same key still
            // matches.
            var certPublicKeyValue = certificate.GetPublicKey();
            var certPublicKeyHashVal = SHA256.Create().ComputeHash(certPublicKeyValue);
            return Convert.ToBase64String(certPublicKeyHashVal);
        }

        private async Task<bool> ValidateUrlSecurityAsync(string url, int timeout)
        {
            // With no network, or for loopback and packaged-app URLs, the check passes without
            // fetching anything.
            if (!NetworkMonitorService.Instance.LastNetworkAvailable || IsInIgnoreList(url))
                return true;
            var result = false;
            try
            {
                var clientCert = await FetchCertAsync(url, timeout).ConfigureAwait(true);

                var certHash = GetCertHashVal(clientCert);

                // Comparison is exact and case-sensitive on the Base64 text.
                if ((await _fetchCertHashWhiteListTask).Contains(certHash))
                {
                    result = true;
                }
                else LogUtil.Logger.Info($"GetCertHashVal {certHash} not included in white list.");
            }
            catch (Exception ex)
            {
                // Any failure here, such as a bad URL or no captured certificate, leaves result
                // false.
                LogUtil.Logger.Error($"ValidateUrlSecurityAsync error, show embedded resource:{ex.Message}-{ex.HResult}");
            }
            return result;
        }

        private bool IsInIgnoreList(string url)
        {
            return url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("ms-appx://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("ms-appx-web://", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<List<string>> GetCertHashWhiteList()
        {
            var list = new List<string>();

            // The built-in entry is always present, so pinning can still pass when the online
            // value is missing or its fetch fails.
            list.AddRange(new List<string>
            {
                "JrVEce/KmyGFYGNvle3k1ptt4khJ8v3jpMJds5V+4io=",
            });

            try
            {
                var certHashStr = await OnlineConfig.GetValue("VantageCertHash");
                // The online value is split on bracketed segments, blank pieces are dropped and
                // the rest trimmed: "A [x] B" gives "A" and "B".
                if (!string.IsNullOrWhiteSpace(certHashStr))
                    list.AddRange(Regex.Split(certHashStr, @"\[.*\]").Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Fetch certHash list from service failed.{ex.Message}");
            }

            LogUtil.Logger.Trace($"CertHash list fetched.{list.Count}");

            return list;
        }
    }
}
