using System;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.Contract;

namespace UsageReminder.Model
{
    /// <summary>
    /// JSON reply envelope. A string payload carries the result as nested, already-serialised JSON.
    /// </summary>
    [JsonObject("response")]
    public class Response : Serialization<Response>
    {
        /// <summary>
        /// Execution Result Status Code go this property.
        /// </summary>
        [JsonProperty("type")]
        public ResponseType Type { get; set; }
        /// <summary>
        /// Kept for compatibility. Setting it still serialises it under "percentage".
        /// </summary>
        [Obsolete("Percentage is deprecated, Only for SUPlugin in the time being.")]
        [JsonProperty("percentage")]
        public int Percentage { get; set; }

        /// <summary>
        /// If you want to specify error code
        /// </summary>
        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Error Description, helpful to wrap up error.
        /// </summary>
        [JsonProperty("errordesc")]
        public string ErrorDesc { get; set; }

        /// <summary>
        /// Return Class Payload, It is Probably a serialized Json.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
