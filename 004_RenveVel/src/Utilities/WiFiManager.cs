using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenveVel.Model.NetworkHistory;

namespace RenveVel.Utilities
{
    /// <summary>
    /// The connected network and the networks around, as the Wi-Fi security SDK assesses them.
    /// </summary>
    public class WlanResult
    {
        public Network Network { get; set; }

        public List<Network> ScanNetworks { get; set; } = new List<Network>();
    }

    public static class WiFiManager
    {
        private static readonly Dictionary<string, DateTime> ConnectedSince = new Dictionary<string, DateTime>();

        /// <summary>
        /// Scans through the SDK; the connected network's start time is when this process first saw it connected.
        /// </summary>
        public static Task<WlanResult> GetWlanResultAsync()
        {
            return Task.Run(() =>
            {
                var result = new WlanResult();
                foreach (var scanned in WiFiNetworks.Scan())
                {
                    var network = new Network
                    {
                        Ssid = scanned.Ssid,
                        Assessment = scanned.Assessment,
                        Explanations = scanned.Explanations,
                        InterfaceGuid = scanned.InterfaceGuid.ToString(),
                    };
                    if (scanned.IsConnected)
                    {
                        lock (ConnectedSince)
                        {
                            foreach (var other in ConnectedSince.Keys.Where(k => k != scanned.Ssid).ToList())
                            {
                                ConnectedSince.Remove(other);
                            }

                            if (!ConnectedSince.TryGetValue(scanned.Ssid, out var since))
                            {
                                ConnectedSince[scanned.Ssid] = since = DateTime.Now;
                            }

                            network.StartTime = since;
                        }

                        result.Network = network;
                    }

                    result.ScanNetworks.Add(network);
                }

                return result;
            });
        }
    }
}
