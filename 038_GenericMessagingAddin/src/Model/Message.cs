using System;
using Newtonsoft.Json;

namespace GenericMessagingAddin.Model
{
    /// <summary>
    /// One message as the CMS, the local resources and the Popup-Message callers describe it (JSON names as they
    /// send them: Aumid, Pfn). TemplateData is the toast XML; Resources are filled into it by MessageResourceModifier.
    /// </summary>
    public class Message
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Association { get; set; }
        public string DateCreated { get; set; }
        public string DateLastUpdated { get; set; }
        public string FormatVersion { get; set; }
        public string RequestRequired { get; set; }
        public string MessageType { get; set; }
        public string Timespan { get; set; }
        [JsonProperty("Aumid")]
        public string AppUserModelId { get; set; }
        [JsonProperty("Pfn")]
        public string PackageFamilyName { get; set; }
        public string TemplateName { get; set; }
        public string TemplateData { get; set; }
        public string DisplayStartDate { get; set; }
        public string DisplayEndDate { get; set; }
        public bool AudienceTest { get; set; }
        public string Initiative { get; set; }
        /// <summary>Filter expression (JSON logic) over the machine information; empty passes.</summary>
        public string Rules { get; set; }
        public bool DndSensitive { get; set; }
        public SourceType SourceType { get; set; }
        public string SessionId { get; set; }
        [JsonIgnore]
        public bool IgnoreCategoryThrottleControl { get; set; }
    }

    public enum SourceType
    {
        Local,
        Cms,
        Caller,
    }

    public enum DisplayResult
    {
        Unknown,
        Displayed,
        DisplayedAndClicked,
        DisplayedAndDismissed,
        Error,
    }

    public enum MeesageScenario
    {
        Normal,
        Urgent,
        Reminder,
        Alarm,
    }

    public static class MeesageScenarioExtensions
    {
        public static string ToLowerString(this MeesageScenario scenario) => scenario.ToString().ToLowerInvariant();
    }
}
