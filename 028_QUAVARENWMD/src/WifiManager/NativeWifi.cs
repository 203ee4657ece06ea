using System;
using System.Collections.Generic;
using System.Linq;
using WifiManager.Extensions;
using WifiManager.IeParser;
using WifiManager.Interop;
using static Vanara.PInvoke.WlanApi;

namespace WifiManager
{
    /// <summary>Lists what the WLAN service knows: interfaces and their connections, networks, BSS entries and profiles.</summary>
    public static class NativeWifi
    {
        public static IEnumerable<InterfaceConnectionInfo> EnumerateInterfaceConnections()
        {
            return NativeMethods.EnumInterfaces().Select(i =>
            {
                var info = new InterfaceConnectionInfo { Id = i.InterfaceGuid, Description = i.strInterfaceDescription, ProfileName = "", Ssid = "", BSSID = "" };
                WLAN_CONNECTION_ATTRIBUTES? connection = NativeMethods.QueryCurrentConnection(i.InterfaceGuid);
                if (connection.HasValue)
                {
                    info.IsConnected = true;
                    info.ProfileName = connection.Value.strProfileName;
                    info.Ssid = connection.Value.dot11Ssid;
                    info.BSSID = connection.Value.dot11Bssid.ToMacString();
                    info.SignalQuality = (int)connection.Value.wlanSignalQuality;
                    info.TxRate = connection.Value.ulTxRate;
                    info.RxRate = connection.Value.ulRxRate;
                }
                return info;
            }).ToList();
        }

        public static IEnumerable<AvailableNetworkPack> EnumerateAvailableNetworks()
        {
            return NativeMethods.EnumInterfaces().SelectMany(i => NativeMethods.GetAvailableNetworkList(i.InterfaceGuid).Select(n => new AvailableNetworkPack
            {
                Interface = new InterfaceInfo { Id = i.InterfaceGuid, Description = i.strInterfaceDescription },
                Ssid = n.dot11Ssid,
                BssType = (BssType)n.dot11BssType,
                SignalQuality = (int)n.wlanSignalQuality,
                IsSecurityEnabled = n.bSecurityEnabled,
                ProfileName = n.strProfileName,
                AuthenticationAlgorithm = n.dot11DefaultAuthAlgorithm,
                CipherAlgorithm = n.dot11DefaultCipherAlgorithm
            })).ToList();
        }

        public static List<BssNetworkPack> EnumerateBssNetworks()
        {
            return NativeMethods.EnumInterfaces().SelectMany(i => NativeMethods.GetNetworkBssList(i.InterfaceGuid).Select(b =>
            {
                TryDetectBandChannel((int)b.ulChCenterFrequency, out float band, out WlanChannelNumber channel);
                return new BssNetworkPack
                {
                    Interface = new InterfaceInfo { Id = i.InterfaceGuid, Description = i.strInterfaceDescription },
                    Ssid = b.dot11Ssid,
                    BssType = (BssType)b.dot11BssType,
                    Bssid = b.dot11Bssid.ToMacString(),
                    PHYType = (int)b.dot11BssPhyType,
                    SignalStrength = b.lRssi,
                    LinkQuality = (int)b.uLinkQuality,
                    Frequency = (int)b.ulChCenterFrequency,
                    Band = band,
                    Channel = (int)channel,
                    TypeN = ParseTypeN((int)b.dot11BssPhyType, b.informationElements)
                };
            })).ToList();
        }

        public static IEnumerable<string> EnumerateProfileNames()
        {
            return NativeMethods.EnumInterfaces().SelectMany(i => NativeMethods.GetProfileList(i.InterfaceGuid)).ToList();
        }

        /// <summary>
        /// Band (2.4, 5 or 6 GHz) and channel of a centre frequency in kHz; false, with both 0, for a frequency outside
        /// the Wi-Fi bands.
        /// </summary>
        public static bool TryDetectBandChannel(int centerFrequency, out float band, out WlanChannelNumber channel)
        {
            int mhz = centerFrequency / 1000;
            band = 0;
            channel = 0;
            if (mhz >= 2412 && mhz <= 2472)
            {
                band = 2.4f;
                channel = (mhz - 2407) / 5;
            }
            else if (mhz == 2484)
            {
                band = 2.4f;
                channel = 14;
            }
            else if (mhz >= 5150 && mhz <= 5895)
            {
                band = 5f;
                channel = (mhz - 5000) / 5;
            }
            else if (mhz >= 5955 && mhz <= 7115)
            {
                band = 6f;
                channel = (mhz - 5950) / 5;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The channel settings of a BSS from its information elements; null for PHY types older than HT (802.11n)
        /// that send neither BSS load nor operation elements.
        /// </summary>
        public static TypeNSettings ParseTypeN(int phyType, byte[] informationElements)
        {
            if (informationElements == null || informationElements.Length == 0)
            {
                return null;
            }
            return InformationElementParser.Parse(informationElements);
        }
    }
}
