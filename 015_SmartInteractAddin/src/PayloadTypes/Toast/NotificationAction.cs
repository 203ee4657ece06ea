/*
 * Holds a notification id, its arguments and a plugin name. Each is mapped both to a JSON property
 * and to an XML attribute of a NotificationAction root element with no namespace, so either format
 * can carry it. XmlSerializer relies on the implicit public parameterless constructor.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    [XmlRoot(ElementName = "NotificationAction", Namespace = null)]
    public sealed class NotificationAction : Serialization<NotificationAction>
    {
        [JsonProperty("notificationId")]
        [XmlAttribute(AttributeName = "notificationId")]
        public string NotificationID { get; set; }

        [JsonProperty("notificationArguments")]
        [XmlAttribute(AttributeName = "notificationArguments")]
        public string NotificationArguments { get; set; }

        [JsonProperty("plugin")]
        [XmlAttribute(AttributeName = "plugin")]
        public string PluginName { get; set; }
    }
}
