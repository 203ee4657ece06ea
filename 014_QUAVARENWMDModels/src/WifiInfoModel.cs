/*
 * Plain data tree describing wireless interfaces: WifiInfoModel holds an array of WifiInfo, and
 * each WifiInfo holds its ConnectionInfo, its AvailableNetworks and its HiddenBssEntries. Each
 * Availablenetwork carries its own Bssentry array, so Bssentry serves both lists. Field names
 * follow the Windows Native Wifi structures, but enum-valued fields are plain ints and MAC
 * addresses and information elements are strings. No array is initialized, so each stays null
 * unless filled.
 */
namespace QUAVAREN.WMD.Models
{
    public class WifiInfoModel
    {
        public WifiInfo[] Interfaces { get; set; }
    }

    public class WifiInfo
    {
        public string InterfaceDesc { get; set; }
        /// <summary>
        /// InterfaceGuid is a string, unlike the Guid InterfaceId on BssNetworkInfo and
        /// ConnectParam, so it must be parsed before they can be compared.
        /// </summary>
        public string InterfaceGuid { get; set; }
        public int InterfaceState { get; set; }
        public Connectioninfo ConnectionInfo { get; set; }
        public Availablenetwork[] AvailableNetworks { get; set; }
        public Bssentry[] HiddenBssEntries { get; set; }
    }

    public class Connectioninfo
    {
        public bool bOneXEnabled { get; set; }
        public string strProfileName { get; set; }
        public string ssid { get; set; }
        public bool bSecurityEnabled { get; set; }
        public int dot11AuthAlgorithm { get; set; }
        public int dot11CipherAlgorithm { get; set; }
        public int dot11BssType { get; set; }
        public string ucDot11MacAddress { get; set; }
        public int dot11BssPhyType { get; set; }
        public int uDot11PhyIndex { get; set; }
        public int wlanSignalQuality { get; set; }
        public int ulRxRate { get; set; }
        public int ulTxRate { get; set; }
    }

    public class Availablenetwork
    {
        public string strProfileName { get; set; }
        public string ssid { get; set; }
        public int dot11BssType { get; set; }
        public bool bNetworkConnectable { get; set; }
        public int wlanNotConnectableReason { get; set; }
        public bool bMorePhyTypes { get; set; }
        public int[] dot11PhyTypes { get; set; }
        /// <summary>
        /// uNumberOfPhyTypes is a separate count and is not checked against the length of
        /// dot11PhyTypes.
        /// </summary>
        public int uNumberOfPhyTypes { get; set; }
        public int wlanSignalQuality { get; set; }
        public bool bSecurityEnabled { get; set; }
        public int dot11DefaultAuthAlgorithm { get; set; }
        public int dot11DefaultCipherAlgorithm { get; set; }
        /// <summary>
        /// uNumberOfBssids is likewise never checked against the length of bssEntries.
        /// </summary>
        public int uNumberOfBssids { get; set; }
        public int dwFlags { get; set; }
        public Bssentry[] bssEntries { get; set; }
    }

    public class Bssentry
    {
        public int uPhyId { get; set; }
        public string ucDot11MacAddress { get; set; }
        public int dot11BssType { get; set; }
        public int dot11BssPhyType { get; set; }
        public int lRssi { get; set; }
        public int uLinkQuality { get; set; }
        public bool bInRegDomain { get; set; }
        public int usBeaconPeriod { get; set; }
        /// <summary>
        /// Both timestamps are ulong, unlike the int fields around them.
        /// </summary>
        public ulong ullTimestamp { get; set; }
        public ulong ullHostTimestamp { get; set; }
        public int usCapabilityInformation { get; set; }
        public int ulChCenterFrequency { get; set; }
        public int[] wlanRateSet { get; set; }
        public string informationElements { get; set; }
    }
}
