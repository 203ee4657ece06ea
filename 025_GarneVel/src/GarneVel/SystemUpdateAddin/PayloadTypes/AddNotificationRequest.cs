/*
 * Request body for adding a notification, serialized as JSON with lower-case keys. The body action
 * and each button carry a name, a type and a parameter.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    class AddNotificationRequest : Serialization<AddNotificationRequest>
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("actions")]
        public WebAppNotificationActions Actions { get; set; }

        /// <summary>
        /// These defaults apply unless the caller overrides them, so a request built with only id,
        /// title, content and actions still sends these values.
        /// </summary>
        [JsonProperty("initiative")]
        public string Initiative { get; set; } = "System Update";

        [JsonProperty("category")]
        public string Category { get; set; } = "ActionTriggered";
    }

    class WebAppNotificationActions
    {
        [JsonProperty("body")]
        public WebAppNotificationAction Body { get; set; }

        [JsonProperty("buttons")]
        public List<WebAppNotificationAction> Buttons { get; set; }
    }

    class WebAppNotificationAction
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Every action defaults to the protocol type.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "protocol";

        [JsonProperty("param")]
        public string Param { get; set; }
    }
}
