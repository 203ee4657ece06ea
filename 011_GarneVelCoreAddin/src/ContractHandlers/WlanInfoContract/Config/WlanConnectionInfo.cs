/*
 * Holds the details of one WLAN connection as JSON, with JsonProperty fixing each key
 * independently of the C# property name.
 */
using Newtonsoft.Json;
#nullable disable
namespace GarneVel.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
  public class WlanConnectionInfo
  {
    [JsonProperty("strProfileName")]
    public string StrProfileName { get; set; }

    /// <summary>
    /// With nullable checks disabled, string properties stay null when their keys are missing.
    /// </summary>
    [JsonProperty("ssid")]
    public string Ssid { get; set; }

    [JsonProperty("bSecurityEnabled")]
    public bool BSecurityEnabled { get; set; }

    [JsonProperty("bOneXEnabled")]
    public bool BOneXEnabled { get; set; }

    [JsonProperty("dot11AuthAlgorithm")]
    public uint Dot11AuthAlgorithm { get; set; }

    [JsonProperty("dot11CipherAlgorithm")]
    public uint Dot11CipherAlgorithm { get; set; }

    [JsonProperty("dot11BssType")]
    public byte Dot11BssType { get; set; }

    [JsonProperty("ucDot11MacAddress")]
    public string UcDot11MacAddress { get; set; }

    [JsonProperty("dot11BssPhyType")]
    public uint Dot11BssPhyType { get; set; }

    [JsonProperty("uDot11PhyIndex")]
    public uint UDot11PhyIndex { get; set; }

    [JsonProperty("wlanSignalQuality")]
    public uint WlanSignalQuality { get; set; }

    [JsonProperty("ulRxRate")]
    public uint UlRxRate { get; set; }

    /// <summary>
    /// The C# name drops the prefix, but the JSON key is still "ulTxRate", so the serialized form
    /// keeps the prefixed key.
    /// </summary>
    [JsonProperty("ulTxRate")]
    public uint TxRate { get; set; }
  }
}
