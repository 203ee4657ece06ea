using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WifiManager.Data;
using WifiManager.IeParser;
using WifiManager.Interop;
using WifiManager.Win32;
using WifiManager.Win32.BaseMethod;

namespace WifiManager.Wireless
{
    /// <summary>Wi-Fi operations over the WLAN service: scan, connect, disconnect, profiles and the grouped network list.</summary>
    public static class ManagerWifi
    {
        private const uint SourceAcm = 0x8;
        private const uint AcmScanComplete = 7, AcmScanFail = 8, AcmConnectionComplete = 10, AcmConnectionAttemptFail = 11;
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

        public static Task<bool> ConnnectAp(Guid interfaceGuid, string profileName, BssType bssType)
        {
            return Connect(interfaceGuid, profileName, bssType, null);
        }

        public static Task<bool> ConnnectAp(Guid interfaceGuid, string profileName, BssType bssType, string bssid)
        {
            return Connect(interfaceGuid, profileName, bssType, NativeMethods.ParseMac(bssid));
        }

        /// <summary>Asks for the connection and waits for the service to report it complete (true) or failed.</summary>
        private static async Task<bool> Connect(Guid interfaceGuid, string profileName, BssType bssType, byte[] bssid)
        {
            Task<uint> outcome;
            using (var waiter = new AcmWaiter(interfaceGuid, AcmConnectionComplete, AcmConnectionAttemptFail))
            {
                outcome = waiter.Task;
                NativeMethods.Connect(interfaceGuid, profileName, bssType, bssid);
                if (await Task.WhenAny(outcome, Task.Delay(ConnectTimeout)).ConfigureAwait(false) != outcome)
                {
                    return false;
                }
            }
            return outcome.Result == AcmConnectionComplete;
        }

        public static bool DisConnectAp(Guid interfaceGuid)
        {
            return NativeMethods.Disconnect(interfaceGuid);
        }

        /// <summary>Profile for an open network, or an 802.1X one whose credentials come from the user's certificate.</summary>
        public static bool UpdateProfile(Guid interfaceGuid, string ssid, uint authAlgorithm, uint cipherAlgorithm, bool isUseCert)
        {
            bool oneX = authAlgorithm != (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_80211_OPEN;
            return NativeMethods.SetProfile(interfaceGuid, ProfileXml.Build(ssid, authAlgorithm, cipherAlgorithm, null, oneX));
        }

        /// <summary>802.1X profile with the user's name and password as its EAP user data.</summary>
        public static bool UpdateProfile(Guid interfaceGuid, string ssid, uint authAlgorithm, uint cipherAlgorithm, string userName, string password)
        {
            return NativeMethods.SetProfile(interfaceGuid, ProfileXml.Build(ssid, authAlgorithm, cipherAlgorithm, null, true))
                && NativeMethods.SetProfileEapXmlUserData(interfaceGuid, ssid, ProfileXml.EapUserData(userName, password));
        }

        /// <summary>Pre-shared key profile (WPA/WPA2 personal).</summary>
        public static bool UpdateProfile(Guid interfaceGuid, string ssid, uint authAlgorithm, uint cipherAlgorithm, string password)
        {
            return NativeMethods.SetProfile(interfaceGuid, ProfileXml.Build(ssid, authAlgorithm, cipherAlgorithm, password, false));
        }

        public static bool DeleteProfile(Guid interfaceGuid, string profileName)
        {
            return NativeMethods.DeleteProfile(interfaceGuid, profileName);
        }

        /// <summary>Scans on every interface; the result holds the interfaces whose scan completed within the timeout.</summary>
        public static async Task<IEnumerable<Guid>> ScanNetworksAsync(TimeSpan timeout)
        {
            var done = new List<Guid>();
            foreach (var itf in NativeMethods.EnumInterfaces())
            {
                using (var waiter = new AcmWaiter(itf.InterfaceGuid, AcmScanComplete, AcmScanFail))
                {
                    NativeMethods.Scan(itf.InterfaceGuid);
                    if (await Task.WhenAny(waiter.Task, Task.Delay(timeout)).ConfigureAwait(false) == waiter.Task && waiter.Task.Result == AcmScanComplete)
                    {
                        done.Add(itf.InterfaceGuid);
                    }
                }
            }
            return done;
        }

        /// <summary>
        /// The available networks with their BSS entries, one group per interface, SSID and profile; an SSID filter
        /// keeps only that network ("" keeps all).
        /// </summary>
        public static Dictionary<string, AvailableNetworkGroupPack> GetWifiGroupInfo(string ssid)
        {
            var groups = new Dictionary<string, AvailableNetworkGroupPack>();
            List<BssNetworkPack> bssNetworks = NativeWifi.EnumerateBssNetworks();
            foreach (var network in NativeWifi.EnumerateAvailableNetworks())
            {
                if (!string.IsNullOrEmpty(ssid) && network.Ssid != ssid)
                {
                    continue;
                }
                string key = network.Interface.Id + ":" + network.Ssid + ":" + network.ProfileName;
                if (groups.ContainsKey(key))
                {
                    continue;
                }
                groups.Add(key, new AvailableNetworkGroupPack
                {
                    Interface = network.Interface,
                    Ssid = network.Ssid,
                    BssType = network.BssType,
                    SignalQuality = network.SignalQuality,
                    IsSecurityEnabled = network.IsSecurityEnabled,
                    ProfileName = network.ProfileName,
                    AuthenticationAlgorithm = network.AuthenticationAlgorithm,
                    CipherAlgorithm = network.CipherAlgorithm,
                    BssNetworks = bssNetworks.Where(b => b.Interface.Id == network.Interface.Id && b.Ssid == network.Ssid).ToList()
                });
            }
            return groups;
        }

        /// <summary>BSSID of the first connected interface, or "" when none is connected.</summary>
        public static string GetCurrentBSSID()
        {
            return NativeWifi.EnumerateInterfaceConnections().Where(c => c.IsConnected).Select(c => c.BSSID).FirstOrDefault() ?? "";
        }

        /// <summary>The 802.11 amendment of a PHY type (DOT11_PHY_TYPE).</summary>
        public static string ParsePotocol(int phyType)
        {
            switch (phyType)
            {
                case 4: return "802.11a";
                case 5: return "802.11b";
                case 6: return "802.11g";
                case 7: return "802.11n";
                case 8: return "802.11ac";
                case 9: return "802.11ad";
                case 10: return "802.11ax";
                case 11: return "802.11be";
                default: return "unknown";
            }
        }

        /// <summary>Channel width in MHz; 20 when the BSS sent no operation elements.</summary>
        public static int GetBandWidth(TypeNSettings settings)
        {
            return settings?.ChannelWidth ?? 20;
        }

        /// <summary>Waits for the first ACM notification of an interface with one of the given codes.</summary>
        private sealed class AcmWaiter : IDisposable
        {
            private readonly WlanNotificationClient _client = new WlanNotificationClient();
            private readonly TaskCompletionSource<uint> _result = new TaskCompletionSource<uint>();
            private readonly Guid _interface;
            private readonly uint[] _codes;

            public AcmWaiter(Guid interfaceGuid, params uint[] codes)
            {
                _interface = interfaceGuid;
                _codes = codes;
                _client.NotificationReceived += OnNotification;
            }

            public Task<uint> Task => _result.Task;

            private void OnNotification(object sender, NativeMethod.WLAN_NOTIFICATION_DATA data)
            {
                if (data.NotificationSource == SourceAcm && data.InterfaceGuid == _interface && _codes.Contains(data.NotificationCode))
                {
                    _result.TrySetResult(data.NotificationCode);
                }
            }

            public void Dispose()
            {
                _client.NotificationReceived -= OnNotification;
                _client.Dispose();
            }
        }
    }
}
