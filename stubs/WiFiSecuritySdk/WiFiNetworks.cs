using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// Stand-in for the Wi-Fi security SDK's network access (no Wi-Fi card is read here). The networks around and the one
/// connected come from the device-state file $WIFI_SECURITY_STATE (default &lt;TMPDIR or /tmp&gt;/Evritra/wifi-networks.json):
/// {"interface":"&lt;guid&gt;","connected":"&lt;ssid&gt;","networks":[{"ssid":"..","explanations":["EvilTwin",..]},..]}.
/// Each network is assessed from the signs of attack seen on it (its explanations).
/// </summary>
public static class WiFiNetworks
{
    private static readonly Explanation[] Attacks =
    {
        Explanation.EapCredentials, Explanation.EvilTwin, Explanation.Honeypot, Explanation.HoneypotPnl,
        Explanation.HttpsCertificateProxy, Explanation.HttpsSslStripping, Explanation.IcmpRedirect, Explanation.IpSpoofing,
    };

    public static string StateFile
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("WIFI_SECURITY_STATE");
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            var tmp = Environment.GetEnvironmentVariable("TMPDIR");
            return Path.Combine(string.IsNullOrEmpty(tmp) ? "/tmp" : tmp, "Evritra", "wifi-networks.json");
        }
    }

    /// <summary>
    /// The networks around, assessed; none when the state file is absent.
    /// </summary>
    public static List<ScannedNetwork> Scan()
    {
        if (!File.Exists(StateFile))
        {
            return new List<ScannedNetwork>();
        }

        var state = JObject.Parse(File.ReadAllText(StateFile));
        Guid.TryParse((string)state["interface"], out var interfaceGuid);
        var connected = (string)state["connected"];
        return (state["networks"] as JArray ?? new JArray()).Select(n =>
        {
            var explanations = (n["explanations"] as JArray ?? new JArray())
                .Select(e => (Explanation)Enum.Parse(typeof(Explanation), (string)e, true)).ToList();
            return new ScannedNetwork
            {
                Ssid = (string)n["ssid"],
                Explanations = explanations,
                Assessment = Assess(explanations),
                InterfaceGuid = interfaceGuid,
                IsConnected = (string)n["ssid"] == connected,
            };
        }).ToList();
    }

    /// <summary>
    /// The connected network; null when none is.
    /// </summary>
    public static WlanConnectionInfo GetCurrentConnectedNetwork()
    {
        var network = Scan().FirstOrDefault(n => n.IsConnected);
        return network == null ? null : new WlanConnectionInfo { Ssid = network.Ssid, InterfaceGuid = network.InterfaceGuid };
    }

    public static Assessment GetCurrentNetworkAccessment(WlanConnectionInfo info)
    {
        var network = Scan().FirstOrDefault(n => n.IsConnected && n.Ssid == info.Ssid);
        if (network == null)
        {
            throw new InvalidOperationException($"{info.Ssid} is not connected");
        }

        return network.Assessment;
    }

    /// <summary>
    /// No sign: neutral. Weak signs only (open security, captive portal, unusual signatures): slightly abnormal, or
    /// abnormal when several. One sign of attack: suspicious. A severe evil twin, ARP spoofing or several signs of attack:
    /// highly suspicious.
    /// </summary>
    private static Assessment Assess(List<Explanation> explanations)
    {
        var attacks = explanations.Count(Attacks.Contains);
        if (explanations.Contains(Explanation.SevereEvilTwin) || explanations.Contains(Explanation.ArpSpoofing) || attacks > 1)
        {
            return Assessment.HighlySuspicious;
        }

        if (attacks == 1)
        {
            return Assessment.Suspicious;
        }

        return explanations.Count == 0 ? Assessment.Neutral : explanations.Count == 1 ? Assessment.SlightlyAbnormal : Assessment.Abnormal;
    }
}
