using System;
using System.Collections.Generic;
using WifiManager.IeParser;

namespace WifiManager
{
    public enum BssType
    {
        None = 0,
        Infrastructure = 1,
        Independent = 2,
        Any = 3
    }

    /// <summary>A channel number as the band's channel plan counts it.</summary>
    public struct WlanChannelNumber
    {
        private readonly int _value;

        private WlanChannelNumber(int value)
        {
            _value = value;
        }

        public static implicit operator WlanChannelNumber(int value) => new WlanChannelNumber(value);

        public static explicit operator int(WlanChannelNumber channel) => channel._value;

        public override string ToString() => _value.ToString();
    }

    public class InterfaceInfo
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
    }

    /// <summary>An interface and its current connection (empty profile and BSSID when it is not connected).</summary>
    public class InterfaceConnectionInfo : InterfaceInfo
    {
        public bool IsConnected { get; set; }
        public string ProfileName { get; set; }
        public string Ssid { get; set; }
        public string BSSID { get; set; }
        public int SignalQuality { get; set; }
        /// <summary>Link rates in kbit/s.</summary>
        public uint TxRate { get; set; }
        public uint RxRate { get; set; }
    }

    public class AvailableNetworkPack
    {
        public InterfaceInfo Interface { get; set; }
        public string Ssid { get; set; }
        public BssType BssType { get; set; }
        public int SignalQuality { get; set; }
        public bool IsSecurityEnabled { get; set; }
        public string ProfileName { get; set; }
        public uint AuthenticationAlgorithm { get; set; }
        public uint CipherAlgorithm { get; set; }
    }

    /// <summary>An available network with the access points (BSS entries) that offer it.</summary>
    public class AvailableNetworkGroupPack : AvailableNetworkPack
    {
        public List<BssNetworkPack> BssNetworks { get; set; } = new List<BssNetworkPack>();
    }

    public class BssNetworkPack
    {
        public InterfaceInfo Interface { get; set; }
        public string Ssid { get; set; }
        public BssType BssType { get; set; }
        public string Bssid { get; set; }
        public int PHYType { get; set; }
        public int SignalStrength { get; set; }
        public int LinkQuality { get; set; }
        public int Frequency { get; set; }
        public float Band { get; set; }
        public int Channel { get; set; }
        public TypeNSettings TypeN { get; set; }
    }
}
