using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using GarneVel.Config;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Whether this machine trusts the web UI's certificate chain: a request to RouteRoot whose chain can't be built
    /// to a trusted root means the root certificate is missing. Without a network (or consent) nothing can be told,
    /// so the check passes.
    /// </summary>
    public sealed class RootCertDetector
    {
        public static RootCertDetector Instance { get; } = new RootCertDetector();

        public async Task<bool> GetRootCertCheckResultAsync()
        {
            if (string.IsNullOrEmpty(ConfigAgent.RouteRoot) || !CtaTagDetector.UserAgreeInternet)
            {
                return true;
            }
            var chainTrusted = true;
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, errors) =>
                {
                    chainTrusted = (errors & SslPolicyErrors.RemoteCertificateChainErrors) == 0;
                    return errors == SslPolicyErrors.None;
                }
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            try
            {
                using var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, ConfigAgent.RouteRoot));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("RootCertDetector: " + ex.Message);
            }
            return chainTrusted;
        }
    }
}
