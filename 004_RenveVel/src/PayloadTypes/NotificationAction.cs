using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace RenveVel.PayloadTypes
{
    /// <summary>
    /// A click on one of the addin's toasts, as the messaging addin reports it (event RenveVel_MessagingNotification).
    /// </summary>
    public sealed class NotificationAction : Serialization<NotificationAction>
    {
        [JsonProperty("notificationId")]
        public string NotificationID { get; set; }

        [JsonProperty("notificationArguments")]
        public string NotificationArguments { get; set; }

        [JsonProperty("plugin")]
        public string PluginName { get; set; }
    }
}
