using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// One setting of the update schedule (SchedulerAbility, Frequency, PackageType, DayOfWeek, UTCTimeToCheck, ...),
    /// also one entry of the schedule file UpdateSchedule.xml.
    /// </summary>
    public sealed class ScheduleItem
    {
        [JsonProperty("name")]
        [XmlAttribute("name")]
        public string name { get; set; }

        [JsonProperty("value")]
        [XmlAttribute("value")]
        public string value { get; set; }

        [JsonProperty("packageID")]
        [XmlAttribute("PackageID")]
        public string PackageID { get; set; }

        [JsonProperty("packageType")]
        [XmlAttribute("PackageType")]
        public string PackageType { get; set; }

        [JsonProperty("packageSeverity")]
        [XmlAttribute("PackageSeverity")]
        public string PackageSeverity { get; set; }
    }

    /// <summary>
    /// Set-UpdateSchedule request, and the root element of UpdateSchedule.xml.
    /// </summary>
    [XmlRoot(ElementName = "SetScheduleRequest", Namespace = null)]
    public sealed class SetScheduleRequest : Serialization<SetScheduleRequest>
    {
        [JsonProperty("scheduleList")]
        [XmlElement("ScheduleItem")]
        public ScheduleItem[] ScheduleleItem { get; set; }
    }

    /// <summary>
    /// Get-/Set-UpdateSchedule reply: status and the schedule's settings (read by 024 as "scheduleList").
    /// </summary>
    [XmlRoot(ElementName = "ScheduleResponse", Namespace = null)]
    public sealed class ScheduleResponse : Serialization<ScheduleResponse>
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("scheduleList")]
        public ScheduleItem[] ScheduleleItem { get; set; }
    }
}
