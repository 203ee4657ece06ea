using System;
using Tvt.ConnectionSettings;

namespace Tvsu.ConnectionSettings
{
    /// <summary>
    /// The engine's connection settings: the proxy named by the setting Proxy (host or host:port) of the engine's
    /// preferences, for every server; none set, servers are reached directly.
    /// </summary>
    public class ConnectionSettings
    {
        public ConnectionSettingsBean GetConnectionForURL(string url)
        {
            string proxy = Tvsu.Environment.EnvironmentManager.Instance.Proxy;
            if (string.IsNullOrEmpty(proxy))
            {
                return new ConnectionSettingsBean { ConnectionType = CONNECTION_TYPE.CT_DEFAULT };
            }
            string[] parts = proxy.Split(':');
            int port;
            return new ConnectionSettingsBean
            {
                ConnectionType = CONNECTION_TYPE.CT_PROXY_SERVER,
                HostAddress = parts[0],
                HostPort = parts.Length > 1 && int.TryParse(parts[1], out port) ? port : 0,
            };
        }
    }
}
