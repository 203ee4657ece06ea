/*
 * A JSON-serializable event payload that carries one integer ITS mode.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SmartDisplayAddin.Entry.Dispatcher
{
    public class OcEventArgs : Serialization<OcEventArgs>
    {
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public int ItsMode { get; set; }
    }
}
