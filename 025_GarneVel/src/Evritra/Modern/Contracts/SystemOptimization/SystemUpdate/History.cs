using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>A named value of a history item or a reply list.</summary>
    public sealed class UpdateAttributeItem
    {
        [JsonProperty("name")] public string name { get; set; }
        [JsonProperty("value")] public string value { get; set; }
    }

    /// <summary>One installed (or failed) update of the history, as name/value attributes.</summary>
    public sealed class UpdateHistoryItem
    {
        [JsonProperty("updateAttributeList")] public List<UpdateAttributeItem> UpdateAttributeItemList { get; set; }
    }

    /// <summary>Get-UpdateHistory reply.</summary>
    [XmlRoot(ElementName = "UpdateHistory", Namespace = null)]
    public sealed class UpdateHistory : Serialization<UpdateHistory>
    {
        [JsonProperty("updateHistoryList")] public UpdateHistoryItem[] UpdateHistoryList { get; set; }
    }

    /// <summary>One value of Get-MostRecentUpdateInfo (MostRecentScan, MostRecentInstall, ...).</summary>
    public sealed class MostRecentUpdateItem
    {
        [JsonProperty("name")] public string name { get; set; }
        [JsonProperty("value")] public string value { get; set; }
    }

    /// <summary>Get-MostRecentUpdateInfo reply.</summary>
    public sealed class MostRecentUpdateInfo : Serialization<MostRecentUpdateInfo>
    {
        [JsonProperty("mostRecentUpdateList")] public MostRecentUpdateItem[] MostRecentUpdateList { get; set; }
    }

    /// <summary>One value of Get-UpdateParameters (ProxyRequired, ...).</summary>
    public sealed class UpdateParameterItem
    {
        [JsonProperty("name")] public string name { get; set; }
        [JsonProperty("value")] public string value { get; set; }
    }

    /// <summary>Get-UpdateParameters reply.</summary>
    public sealed class UpdateParameters : Serialization<UpdateParameters>
    {
        [JsonProperty("parameterList")] public UpdateParameterItem[] ParameterList { get; set; }
    }

    /// <summary>Get-CriticalUpdateNumber request.</summary>
    public sealed class CriticalUpdateRequest : Serialization<CriticalUpdateRequest>
    {
        [JsonProperty("language")] public string Language { get; set; }
        [JsonProperty("retrievalMethod")] public string RetrievalMethod { get; set; }
    }

    /// <summary>Get-CriticalUpdateNumber reply.</summary>
    public sealed class CriticalUpdateNumberResponse : Serialization<CriticalUpdateNumberResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("criticalUpdateNumber")] public string CriticalUpdateNumber { get; set; }
        [JsonProperty("updateList")] public UpdateInformation[] UpdateInfo { get; set; }
    }

    /// <summary>Get-FreeDiskSpace reply.</summary>
    public sealed class FreeDiskSpaceResponse : Serialization<FreeDiskSpaceResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("avaliableSizeInBytes")] public string AvaliableSizeInBytes { get; set; }
    }

    /// <summary>Get-GroupPolicyInfo and auto-update requests: what to report or do.</summary>
    public class GroupPolicyInfoRequest : Serialization<GroupPolicyInfoRequest>
    {
        [JsonProperty("infoType")] public string InfoType { get; set; }
        [JsonProperty("enableLog")] public bool EnableLog { get; set; }
    }

    /// <summary>An automatic (scheduled or command-line) update run.</summary>
    public sealed class AutoUpdateRequest : Serialization<AutoUpdateRequest>
    {
        [JsonProperty("scanOnly")] public bool ScanOnly { get; set; }
        [JsonProperty("allowDefer")] public bool AllowDefer { get; set; }
        [JsonProperty("noReboot")] public bool NoReboot { get; set; }
        [JsonProperty("enableLog")] public bool EnableLog { get; set; }
        [JsonProperty("infoType")] public string InfoType { get; set; }

        /// <summary>Package ids to install (none: all the run finds).</summary>
        [JsonProperty("include")] public string[] Include { get; set; }

        /// <summary>Package ids never to install.</summary>
        [JsonProperty("exclude")] public string[] Exclude { get; set; }

        /// <summary>Reboot types to install (none: all).</summary>
        [JsonProperty("rebootType")] public string[] RebootType { get; set; }

        /// <summary>Package types to install (none: all).</summary>
        [JsonProperty("packageType")] public string[] PackageType { get; set; }
    }

    /// <summary>What Get-GroupPolicyInfo can report.</summary>
    public enum InfoType
    {
        IsAutoUpdateControlByGP,
    }
}
