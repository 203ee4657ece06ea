/*
 * Defines the metric models. MetricEvent is an immutable record of one event to log: a name, an
 * untyped payload, a command name (LogEvent unless given), an enforced flag and an optional app
 * id. LudpEvent is the JSON envelope, with device, user and app blocks plus a list of EventData,
 * each property mapped to a short wire name through Json.NET attributes. Before an envelope is
 * used, IsValid checks the required parts in a fixed order and logs the first one that fails.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Linq;

namespace Features.Metrics.Models
{
    /// <summary>
    /// The properties only have getters, so every value is fixed by the constructor. Callers that
    /// pass only a name and data get GTACommand.LogEvent, not enforced, with a null AppID.
    /// </summary>
    class MetricEvent : Serialization<MetricEvent>
    {
        public MetricEvent(
            string eventName,
            object eventData,
            string commandName = GTACommand.LogEvent,
            bool isEnforced = false,
            string appId = null)
        {
            AppID = appId; //Toast may be required, so need to temporary set to null before setting the logic of toast is move to GTA
            EventName = eventName;
            EventData = eventData;
            CommandName = commandName;
            IsEnforced = isEnforced;
        }

        public string CommandName { get; }
        public string EventName { get; }
        public string AppID { get; }
        public bool IsEnforced { get; }
        public object EventData { get; }
    }

    class LudpEvent : Serialization<LudpEvent>
    {
        /// <summary>
        /// Required.DisallowNull makes Json.NET reject an explicit null for the property, while
        /// still allowing the property to be missing; user_info has no such rule.
        /// </summary>
        [JsonProperty(PropertyName = "sdk_ver", Required = Required.DisallowNull)]
        public string SDKVersion { get; set; }
        [JsonProperty(PropertyName = "device_info", Required = Required.DisallowNull)]
        public DeviceInfo DInfo { get; set; }
        [JsonProperty(PropertyName = "user_info")]
        public UserInfo UInfo { get; set; }
        [JsonProperty(PropertyName = "app_info", Required = Required.DisallowNull)]
        public AppInfo AInfo { get; set; }
        [JsonProperty(PropertyName = "events", Required = Required.DisallowNull)]
        public System.Collections.Generic.IEnumerable<EventData> Events { get; set; }

        /// <summary>
        /// Accepts a null argument and returns false for it. The checks run in order and stop at
        /// the first failure, so each call logs at most one warning.
        /// </summary>
        public static bool IsValid(LudpEvent e)
        {
            if (e == null)
            {
                LogUtil.Logger.Warn("LUDP Event: event itself is null");
                return false;
            }

            if (e.DInfo == null)
            {
                LogUtil.Logger.Warn("LUDP Event: Device Info was null");
                return false;
            }

            // Only AppID and AppName must hold non-blank text; AppVersion and Channel are not
            // checked here.
            if (e.AInfo == null || string.IsNullOrWhiteSpace(e.AInfo.AppID) || string.IsNullOrWhiteSpace(e.AInfo.AppName))
            {
                LogUtil.Logger.Warn($"LUDP Event: App Info was null ({e.AInfo == null}) or AppID ({e.AInfo?.AppID ?? "<NULL>"}) was empty/null or AppName ({e.AInfo?.AppName ?? "<NULL"}) was empty/null");
                return false;
            }

            // UserInfo carries no Required rules, so this check is the only place a blank or
            // missing user id is refused.
            if (e.UInfo == null || string.IsNullOrWhiteSpace(e.UInfo.UserID))
            {
                LogUtil.Logger.Warn("LUDP Event: User Info was null or User ID was null/empty");
                return false;
            }

            // Events is an IEnumerable, so each Any call below enumerates it again; a lazy query
            // would be run more than once.
            if (e.Events == null || !e.Events.Any())
            {
                LogUtil.Logger.Warn("LUDP Event: Events were null or there were none");
                return false;
            }

            // One unnamed event rejects the whole envelope. Count, Priority, time and payload are
            // not inspected.
            if (e.Events.Any(x => string.IsNullOrWhiteSpace(x.EventName)))
            {
                LogUtil.Logger.Warn("LUDP Event: One of the events had a null/empty event name");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// All ten properties are DisallowNull strings, so each must be set before serialization; none
    /// is checked for blank text.
    /// </summary>
    class DeviceInfo
    {
        [JsonProperty(PropertyName = "d_os", Required = Required.DisallowNull)]
        public string OperatingSystem { get; set; }
        [JsonProperty(PropertyName = "d_osver", Required = Required.DisallowNull)]
        public string OSVersion { get; set; }

        [JsonProperty(PropertyName = "d_lang", Required = Required.DisallowNull)]
        public string Language { get; set; }
        [JsonProperty(PropertyName = "d_geo", Required = Required.DisallowNull)]
        public string Geography { get; set; }
        [JsonProperty(PropertyName = "d_brand", Required = Required.DisallowNull)]
        public string Brand { get; set; }
        [JsonProperty(PropertyName = "d_subbrand", Required = Required.DisallowNull)]
        public string SubBrand { get; set; }
        [JsonProperty(PropertyName = "d_fam", Required = Required.DisallowNull)]
        public string Family { get; set; }


        [JsonProperty(PropertyName = "d_mtm", Required = Required.DisallowNull)]
        public string MTM { get; set; }

        [JsonProperty(PropertyName = "d_id", Required = Required.DisallowNull)]
        public string DeviceID { get; set; }

        [JsonProperty(PropertyName = "d_time", Required = Required.DisallowNull)]
        public string TransmissionDate { get; set; }
    }

    class UserInfo
    {
        /// <summary>
        /// The parameterless constructor lets Json.NET create the object and then fill UserID and
        /// DravaVel through their setters.
        /// </summary>
        public UserInfo() { }

        public UserInfo(string userId)
        {
            UserID = userId;
        }

        [JsonProperty(PropertyName = "u_uid")]
        public string UserID { get; set; }

        [JsonProperty(PropertyName = "u_lid")]
        public string DravaVel { get; set; }
    }

    class AppInfo
    {
        [JsonProperty(PropertyName = "a_key", Required = Required.DisallowNull)]
        public string AppID { get; set; }
        [JsonProperty(PropertyName = "a_ver", Required = Required.DisallowNull)]
        public string AppVersion { get; set; }
        [JsonProperty(PropertyName = "a_name", Required = Required.DisallowNull)]
        public string AppName { get; set; }

        /// <summary>
        /// Unlike the other three app fields, a_channel has no Required rule and may be null.
        /// </summary>
        [JsonProperty(PropertyName = "a_channel")]
        public string Channel { get; set; }
    }

    /// <summary>
    /// Count and Priority are ints, so an unset value is written as 0 rather than left out. Data is
    /// an object and is written according to its runtime type.
    /// </summary>
    class EventData
    {
        [JsonProperty(PropertyName = "e_name", Required = Required.DisallowNull)]
        public string EventName { get; set; }
        [JsonProperty(PropertyName = "e_cnt")]
        public int Count { get; set; }
        [JsonProperty(PropertyName = "e_prty")]
        public int Priority { get; set; }
        [JsonProperty(PropertyName = "e_time")]
        public string OccuranceDate { get; set; }
        [JsonProperty(PropertyName = "e_data")]
        public object Data { get; set; }
    }
}
