/*
 * Holds a JSON result field of any shape, serialized as "result".
 */
using Newtonsoft.Json;
using UsageReminder.Model;

namespace UsageReminder.Model
{
    public class DeviceFilterResult :
        Serialization<DeviceFilterResult>
    {
        [JsonProperty("result")]
        public object Result;
    }
}
