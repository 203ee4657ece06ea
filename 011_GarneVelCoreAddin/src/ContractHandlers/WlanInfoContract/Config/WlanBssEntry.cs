/*
 * Holds one BSS entry read from or written to JSON, with each property bound to a fixed JSON key
 * by JsonProperty so the C# names can differ from the keys.
 */
using Newtonsoft.Json;
#nullable disable
namespace GarneVel.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
  public class WlanBssEntry
  {
    /// <summary>
    /// Numeric properties keep the widths shown, so a JSON value outside a property's range fails
    /// deserialization.
    /// </summary>
    [JsonProperty("uPhyId")]
    public ulong UPhyId { get; set; }

    [JsonProperty("ucDot11MacAddress")]
    public string UcDot11MacAddress { get; set; }

    [JsonProperty("dot11BssType")]
    public byte Dot11BssType { get; set; }

    [JsonProperty("dot11BssPhyType")]
    public uint Dot11BssPhyType { get; set; }

    [JsonProperty("lRssi")]
    public int LRssi { get; set; }

    [JsonProperty("uLinkQuality")]
    public uint ULinkQuality { get; set; }

    [JsonProperty("bInRegDomain")]
    public bool BInRegDomain { get; set; }

    [JsonProperty("usBeaconPeriod")]
    public ushort UsBeaconPeriod { get; set; }

    [JsonProperty("ullTimestamp")]
    public ulong UllTimestamp { get; set; }

    [JsonProperty("ullHostTimestamp")]
    public ulong UllHostTimestamp { get; set; }

    [JsonProperty("usCapabilityInformation")]
    public ushort UsCapabilityInformation { get; set; }

    [JsonProperty("ulChCenterFrequency")]
    public uint UlChCenterFrequency { get; set; }

    /// <summary>
    /// Left null when the key is absent from the JSON.
    /// </summary>
    [JsonProperty("wlanRateSet")]
    public ushort[] WlanRateSet { get; set; }

    /// <summary>
    /// Json.NET reads and writes a byte array as a base64 string.
    /// </summary>
    [JsonProperty("informationElements")]
    public byte[] InformationElements { get; set; }
  }
}
