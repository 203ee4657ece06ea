/*
 * Defines the two history requests for an app: one adds items and the other removes them. Each
 * names the app in AppName and carries its items in a wrapped XML list that starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    [XmlRoot(ElementName = "InsertHistoryItemsRequest", Namespace = null)]
    public sealed class InsertHistoryItemsRequest : Serialization<InsertHistoryItemsRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// The items are typed object, so any item shape passes through JSON serialization here,
        /// whereas the delete request below holds plain strings.
        /// </summary>
        [JsonProperty("insertHistoryItems")]
        [XmlArray("InsertHistoryItems")]
        [XmlArrayItem("InsertHistoryItem")]
        public List<object> HistoryItems { get; set; } = new List<object>();
    }

    [XmlRoot(ElementName = "DeleteHistoryItemsRequest", Namespace = null)]
    public sealed class DeleteHistoryItemsRequest : Serialization<DeleteHistoryItemsRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        [JsonProperty("deleteHistoryItems")]
        [XmlArray("DeleteHistoryItems")]
        [XmlArrayItem("DeleteHistoryItem")]
        public List<string> HistoryItems { get; set; } = new List<string>();
    }
}
