// Stand-in for the WLAN service behind the WlanApi stand-in: the Wi-Fi interfaces of this machine and the networks
// they see, read from a device-state JSON file (path in WLAN_DEVICE_STATE, default <temp>/Evritra/wlan-device-state.json).
// Without that file there is no WLAN service. Scan, connect, disconnect and profile calls change the file and notify
// the registered clients. File shape:
// { "interfaces": [ { "id": "<guid>", "description": "...", "txRate": 866000, "rxRate": 866000,
//     "connected": { "profile": "Home", "bssid": "02:00:00:00:00:01" },
//     "profiles": { "Home": { "ssid": "Home", "key": "..." } },
//     "networks": [ { "ssid": "Home", "auth": 7, "cipher": 4, "key": "...",
//       "bss": [ { "bssid": "02:00:00:00:00:01", "rssi": -48, "linkQuality": 90, "frequency": 5180000, "phy": 8,
//                  "bandwidth": 80, "secondaryBelow": false, "utilization": 60, "stations": 4, "ies": "<base64, optional>" } ] } ] } ] }
// When "ies" is absent the BSS's information elements (BSS load, HT, VHT, HE 6 GHz and EHT operation) are built from
// the other fields, as the access point would send them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using static Vanara.PInvoke.WlanApi;

namespace Vanara.PInvoke
{
    internal static class WlanDeviceState
    {
        private const uint ReasonNetworkNotAvailable = 0x00038001;
        private const uint ReasonSecurityFailure = 0x00038009;
        private const uint ReasonProfileInvalid = 0x00080005;

        private static readonly object Lock = new object();
        private static readonly Dictionary<IntPtr, List<Tuple<WLAN_NOTIFICATION_SOURCE, WLAN_NOTIFICATION_CALLBACK, IntPtr>>> Sessions =
            new Dictionary<IntPtr, List<Tuple<WLAN_NOTIFICATION_SOURCE, WLAN_NOTIFICATION_CALLBACK, IntPtr>>>();
        private static long _nextSession;

        public static string StatePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WLAN_DEVICE_STATE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "wlan-device-state.json") : path;
            }
        }

        public static bool Exists => File.Exists(StatePath);

        public static IntPtr NewSession()
        {
            lock (Lock)
            {
                var session = new IntPtr(Interlocked.Increment(ref _nextSession));
                Sessions[session] = new List<Tuple<WLAN_NOTIFICATION_SOURCE, WLAN_NOTIFICATION_CALLBACK, IntPtr>>();
                return session;
            }
        }

        public static void CloseSession(IntPtr session)
        {
            lock (Lock)
            {
                Sessions.Remove(session);
            }
        }

        public static void Register(IntPtr session, WLAN_NOTIFICATION_SOURCE source, WLAN_NOTIFICATION_CALLBACK callback, IntPtr context)
        {
            lock (Lock)
            {
                if (Sessions.TryGetValue(session, out var list))
                {
                    list.RemoveAll(r => r.Item2 == callback);
                    if (source != WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_NONE && callback != null)
                    {
                        list.Add(Tuple.Create(source, callback, context));
                    }
                }
            }
        }

        public static WLAN_INTERFACE_INFO[] Interfaces()
        {
            return Load()["interfaces"].Select(i => new WLAN_INTERFACE_INFO
            {
                InterfaceGuid = Guid.Parse((string)i["id"]),
                strInterfaceDescription = (string)i["description"]
            }).ToArray();
        }

        public static WLAN_AVAILABLE_NETWORK[] AvailableNetworks(Guid id)
        {
            JObject itf = Interface(Load(), id);
            var profiles = (JObject)itf["profiles"] ?? new JObject();
            return Networks(itf).Select(n => new WLAN_AVAILABLE_NETWORK
            {
                dot11Ssid = (string)n["ssid"] ?? "",
                strProfileName = profiles.Properties().Where(p => (string)p.Value["ssid"] == (string)n["ssid"]).Select(p => p.Name).FirstOrDefault() ?? "",
                dot11BssType = 1,
                wlanSignalQuality = (uint)Bss(n).Select(b => Quality((int)b["rssi"])).DefaultIfEmpty(0).Max(),
                bSecurityEnabled = (uint)n["auth"] != 1,
                dot11DefaultAuthAlgorithm = (uint)n["auth"],
                dot11DefaultCipherAlgorithm = (uint?)n["cipher"] ?? 0
            }).ToArray();
        }

        public static WLAN_BSS_ENTRY[] BssEntries(Guid id, string ssid)
        {
            return Networks(Interface(Load(), id)).Where(n => ssid == null || (string)n["ssid"] == ssid)
                .SelectMany(n => Bss(n).Select(b => new WLAN_BSS_ENTRY
                {
                    dot11Ssid = (string)n["ssid"] ?? "",
                    dot11Bssid = Mac((string)b["bssid"]),
                    dot11BssType = 1,
                    dot11BssPhyType = (uint?)b["phy"] ?? 7,
                    lRssi = (int)b["rssi"],
                    uLinkQuality = (uint?)b["linkQuality"] ?? (uint)Quality((int)b["rssi"]),
                    ulChCenterFrequency = (uint)b["frequency"],
                    usBeaconPeriod = 100,
                    informationElements = b["ies"] != null ? Convert.FromBase64String((string)b["ies"]) : BuildIes(b)
                })).ToArray();
        }

        public static WLAN_CONNECTION_ATTRIBUTES Connection(Guid id)
        {
            JObject itf = Interface(Load(), id);
            var connected = itf["connected"] as JObject;
            if (connected == null)
            {
                return new WLAN_CONNECTION_ATTRIBUTES { isState = WLAN_INTERFACE_STATE.wlan_interface_state_disconnected };
            }
            var bss = Networks(itf).SelectMany(Bss).FirstOrDefault(b => (string)b["bssid"] == (string)connected["bssid"]);
            return new WLAN_CONNECTION_ATTRIBUTES
            {
                isState = WLAN_INTERFACE_STATE.wlan_interface_state_connected,
                strProfileName = (string)connected["profile"],
                dot11Ssid = (string)itf["profiles"]?[(string)connected["profile"]]?["ssid"] ?? "",
                dot11Bssid = Mac((string)connected["bssid"]),
                wlanSignalQuality = bss == null ? 0 : (uint)Quality((int)bss["rssi"]),
                ulRxRate = (uint?)itf["rxRate"] ?? 0,
                ulTxRate = (uint?)itf["txRate"] ?? 0
            };
        }

        public static string[] ProfileNames(Guid id)
        {
            return (((JObject)Interface(Load(), id)["profiles"]) ?? new JObject()).Properties().Select(p => p.Name).ToArray();
        }

        /// <summary>Stores a WLANProfile document; returns the reason code (0 when the profile is accepted).</summary>
        public static uint SetProfile(Guid id, string profileXml, bool overwrite)
        {
            XElement profile;
            try
            {
                profile = XElement.Parse(profileXml);
            }
            catch (Exception)
            {
                return ReasonProfileInvalid;
            }
            string name = profile.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;
            string ssid = profile.Descendants().FirstOrDefault(e => e.Name.LocalName == "SSID")?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;
            string key = profile.Descendants().FirstOrDefault(e => e.Name.LocalName == "keyMaterial")?.Value;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(ssid))
            {
                return ReasonProfileInvalid;
            }
            return Change(state =>
            {
                JObject itf = Interface(state, id);
                var profiles = (JObject)itf["profiles"] ?? (JObject)(itf["profiles"] = new JObject());
                if (profiles[name] != null && !overwrite)
                {
                    return ReasonProfileInvalid;
                }
                profiles[name] = new JObject { ["ssid"] = ssid, ["key"] = key };
                return 0u;
            });
        }

        /// <summary>Keeps the password of the EAP user data as the profile's key (802.1X networks check it as the key).</summary>
        public static bool SetUserData(Guid id, string name, string eapXmlUserData)
        {
            string password = XElement.Parse(eapXmlUserData).Descendants().FirstOrDefault(e => e.Name.LocalName == "Password")?.Value;
            return Change(state =>
            {
                JToken profile = Interface(state, id)["profiles"]?[name];
                if (profile == null)
                {
                    return false;
                }
                profile["key"] = password;
                return true;
            });
        }

        public static bool DeleteProfile(Guid id, string name)
        {
            return Change(state => ((JObject)Interface(state, id)["profiles"])?.Remove(name) == true);
        }

        public static void Scan(Guid id)
        {
            Interface(Load(), id);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM, (uint)WLAN_NOTIFICATION_ACM.wlan_notification_acm_scan_complete, 0, null);
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM, (uint)WLAN_NOTIFICATION_ACM.wlan_notification_acm_scan_list_refresh, 0, null);
            });
        }

        /// <summary>
        /// Joins the network the profile names when it is in range and the profile's key is the network's; the outcome is
        /// notified (connection complete or attempt failed with its reason), as the service does.
        /// </summary>
        public static void Connect(Guid id, WLAN_CONNECTION_PARAMETERS p)
        {
            int rssi = 0;
            uint reason = Change(state =>
            {
                JObject itf = Interface(state, id);
                JToken profile = itf["profiles"]?[p.strProfile ?? ""];
                if (profile == null)
                {
                    return ReasonProfileInvalid;
                }
                JToken network = Networks(itf).FirstOrDefault(n => (string)n["ssid"] == (string)profile["ssid"]);
                string desired = p.pDesiredBssid == null ? null : MacText(p.pDesiredBssid);
                JToken bss = network == null ? null : Bss(network).Where(b => desired == null || (string)b["bssid"] == desired)
                    .OrderByDescending(b => (int)b["rssi"]).FirstOrDefault();
                if (bss == null)
                {
                    return ReasonNetworkNotAvailable;
                }
                if ((uint)network["auth"] != 1 && (string)network["key"] != (string)profile["key"])
                {
                    return ReasonSecurityFailure;
                }
                itf["connected"] = new JObject { ["profile"] = p.strProfile, ["bssid"] = bss["bssid"] };
                rssi = (int)bss["rssi"];
                return 0u;
            });
            if (reason == 0)
            {
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM, (uint)WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_complete, 0, p.strProfile);
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM, (uint)WLAN_NOTIFICATION_MSM.wlan_notification_msm_connected, 0, p.strProfile);
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM, (uint)WLAN_NOTIFICATION_MSM.wlan_notification_msm_signal_quality_change, (uint)Quality(rssi), null);
            }
            else
            {
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM, (uint)WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_attempt_fail, reason, p.strProfile);
            }
        }

        public static void Disconnect(Guid id)
        {
            bool was = Change(state => Interface(state, id).Remove("connected"));
            if (was)
            {
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM, (uint)WLAN_NOTIFICATION_ACM.wlan_notification_acm_disconnected, 0, null);
                Notify(id, WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM, (uint)WLAN_NOTIFICATION_MSM.wlan_notification_msm_disconnected, 0, null);
            }
        }

        public static string ReasonText(uint reason)
        {
            switch (reason)
            {
                case 0: return "The operation was successful.";
                case ReasonNetworkNotAvailable: return "The network is not available.";
                case ReasonSecurityFailure: return "The security key is not correct.";
                case ReasonProfileInvalid: return "The profile is invalid.";
                default: return "Reason code " + reason;
            }
        }

        /// <summary>Signal quality 0-100 from the RSSI: -100 dBm and below is 0, -50 dBm and above is 100.</summary>
        private static int Quality(int rssi)
        {
            return Math.Max(0, Math.Min(100, 2 * (rssi + 100)));
        }

        private static byte[] BuildIes(JToken bss)
        {
            var ies = new List<byte>();
            int utilization = (int?)bss["utilization"] ?? 0, stations = (int?)bss["stations"] ?? 0, width = (int?)bss["bandwidth"] ?? 20;
            int frequency = (int)bss["frequency"] / 1000;
            bool below = (bool?)bss["secondaryBelow"] ?? false;
            int channel = frequency >= 5955 ? (frequency - 5950) / 5 : frequency >= 5000 ? (frequency - 5000) / 5 : (frequency - 2407) / 5;
            ies.AddRange(new byte[] { 11, 5, (byte)stations, (byte)(stations >> 8), (byte)utilization, 0, 0 });
            if (frequency < 5955)
            {
                byte htInfo = (byte)(width >= 40 ? (below ? 3 : 1) | 4 : 0);
                ies.AddRange(new byte[] { 61, 22, (byte)channel, htInfo });
                ies.AddRange(new byte[20]);
            }
            if (frequency >= 5000 && frequency < 5955 && width >= 80)
            {
                int seg0 = Center(channel, 36, width == 160 ? 8 : 4);
                ies.AddRange(new byte[] { 192, 5, 1, (byte)(width == 160 ? Center(channel, 36, 4) : seg0), (byte)(width == 160 ? seg0 : 0), 0, 0 });
            }
            if (frequency >= 5955)
            {
                int code = width >= 160 ? 3 : width == 80 ? 2 : width == 40 ? 1 : 0;
                // HE Operation (extension 36) with only the 6 GHz Operation Information present (parameters bit 17).
                ies.AddRange(new byte[] { 255, 12, 36, 0, 0, 0x02, 0, 0, 0, (byte)channel, (byte)code, (byte)Center(channel, 1, Math.Max(1, Math.Min(width, 160) / 20)), 0, 0 });
            }
            if (width == 320)
            {
                // EHT Operation (extension 106) with its operation information: width 4 is 320 MHz.
                ies.AddRange(new byte[] { 255, 10, 106, 1, 0, 0, 0, 0, 4, (byte)Center(channel, 1, 16), 0 });
            }
            return ies.ToArray();
        }

        /// <summary>Centre channel of the block of <paramref name="count"/> 20 MHz channels that holds the channel.</summary>
        private static int Center(int channel, int first, int count)
        {
            int start = first + (channel - first) / (4 * count) * 4 * count;
            return start + 2 * (count - 1);
        }

        private static JObject Interface(JObject state, Guid id)
        {
            var itf = state["interfaces"].FirstOrDefault(i => Guid.Parse((string)i["id"]) == id) as JObject;
            if (itf == null)
            {
                throw new KeyNotFoundException(id.ToString());
            }
            return itf;
        }

        private static IEnumerable<JToken> Networks(JToken itf)
        {
            return (JArray)itf["networks"] ?? new JArray();
        }

        private static IEnumerable<JToken> Bss(JToken network)
        {
            return (JArray)network["bss"] ?? new JArray();
        }

        private static byte[] Mac(string text)
        {
            return text.Split(':', '-').Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        private static string MacText(byte[] mac)
        {
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }

        private static JObject Load()
        {
            lock (Lock)
            {
                var state = JObject.Parse(File.ReadAllText(StatePath));
                if (!(state["interfaces"] is JArray))
                {
                    state["interfaces"] = new JArray();
                }
                return state;
            }
        }

        private static T Change<T>(Func<JObject, T> change)
        {
            lock (Lock)
            {
                JObject state = Load();
                T result = change(state);
                File.WriteAllText(StatePath, state.ToString());
                return result;
            }
        }

        private static void Notify(Guid id, WLAN_NOTIFICATION_SOURCE source, uint code, uint value, string profile)
        {
            List<Tuple<WLAN_NOTIFICATION_SOURCE, WLAN_NOTIFICATION_CALLBACK, IntPtr>> targets;
            lock (Lock)
            {
                targets = Sessions.Values.SelectMany(l => l).Where(r => (r.Item1 & source) != 0).ToList();
            }
            IntPtr payload = IntPtr.Zero;
            int size = 0;
            if (profile != null)
            {
                var data = new WLAN_CONNECTION_NOTIFICATION_DATA { strProfileName = profile, ucSSID = new byte[32], wlanReasonCode = value };
                size = Marshal.SizeOf(data);
                payload = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(data, payload, false);
            }
            else if (code == (uint)WLAN_NOTIFICATION_MSM.wlan_notification_msm_signal_quality_change && source == WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_MSM)
            {
                size = 4;
                payload = Marshal.AllocHGlobal(size);
                Marshal.WriteInt32(payload, (int)value);
            }
            try
            {
                foreach (var target in targets)
                {
                    var data = new WLAN_NOTIFICATION_DATA { NotificationSource = source, NotificationCode = code, InterfaceGuid = id, dwDataSize = (uint)size, pData = payload };
                    target.Item2(ref data, target.Item3);
                }
            }
            finally
            {
                if (payload != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payload);
                }
            }
        }
    }
}
