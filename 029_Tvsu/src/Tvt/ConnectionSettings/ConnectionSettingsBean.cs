using System.Net;
using System.Security;

namespace Tvt.ConnectionSettings
{
    /// <summary>How the engine reaches a server: directly, through a proxy, or through a proxy that asks for a user.</summary>
    public enum CONNECTION_TYPE
    {
        CT_DEFAULT,
        CT_PROXY_SERVER,
        CT_AUTHENTICATED_PROXY_SERVER,
        CT_SOCKS_SERVER,
    }

    /// <summary>The connection to use for a server address.</summary>
    public class ConnectionSettingsBean
    {
        public CONNECTION_TYPE ConnectionType { get; set; }

        public string HostAddress { get; set; }

        public int HostPort { get; set; }

        public bool NeedsAuthentication => ConnectionType == CONNECTION_TYPE.CT_AUTHENTICATED_PROXY_SERVER;

        public string User { get; set; }

        public SecureString Password { get; set; }

        public NetworkCredential NetworkCredential(string user, SecureString password)
        {
            return new NetworkCredential(user, password);
        }
    }
}
