/*
 * Describes the JSON body of a request to add a notification. It holds a message-queue request
 * under the data key and a version string under the version key, and it is serialized through the
 * shared Serialization base class.
 */
using Evritra.VantageService.Utilities.Contract.Messaging;
using Newtonsoft.Json;
using System;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CMS
{
    public class AddCMSNotificationRequest : Evritra.VantageService.Utilities.SerializeUtil.Serialization<AddCMSNotificationRequest>
    {
        /// <summary>
        /// Gets or sets Data
        /// </summary>
        [JsonProperty("data")]
        public Evritra.VantageService.Utilities.Contract.Messaging.MessageQueueRequest Data { get; set; }

        /// <summary>
        /// Gets or sets Version
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
