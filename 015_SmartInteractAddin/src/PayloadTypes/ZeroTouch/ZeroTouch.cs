/*
 * JSON shapes for a command exchange. They cover a settings map of string pairs, a
 * command-and-payload request, and a response with an error code, description and payload. They
 * also cover two string maps named approach and leave. Payloads are string fields, so structured
 * content has to be encoded as text to fit. The map-holding types create empty dictionaries in
 * their constructors, so a new object serializes them as {} rather than null.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace SmartInteractAddin.PayloadTypes.ZeroTouch
{
    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class GetSettingsResponse : Serialization<GetSettingsResponse>
    {
        public GetSettingsResponse()
        {
            SettingList = new Dictionary<string, string>();
        }

        [JsonProperty("settingList")]
        public Dictionary<string, string> SettingList { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class InternalRequest : Serialization<InternalRequest>
    {
        /// <summary>
        /// These two types use public fields rather than properties; Json.NET reads and writes both
        /// the same way.
        /// </summary>
        [JsonProperty("Command")]
        public string Command;

        [JsonProperty("Payload")]
        public string Payload;
    }

    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class InternalResponse : Serialization<InternalResponse>
    {
        /// <summary>
        /// ErrorCode is 0 whenever the JSON leaves it out.
        /// </summary>
        [JsonProperty("ErrorCode")]
        public int ErrorCode;

        [JsonProperty("ErrorDesc")]
        public string ErrorDesc;

        [JsonProperty("Payload")]
        public string Payload;
    }

    [ExcludeFromCodeCoverage]
    [JsonObject]
    public class HPDDistanceDefiniation : Serialization<HPDDistanceDefiniation>
    {
        public HPDDistanceDefiniation()
        {
            // Both maps start empty, so a new instance never holds null dictionaries.
            approach = new Dictionary<string, string>();
            leave = new Dictionary<string, string>();
        }

        [JsonProperty("approach")]
        public Dictionary<string, string> approach { get; set; }

        [JsonProperty("leave")]
        public Dictionary<string, string> leave { get; set; }
    }
}
