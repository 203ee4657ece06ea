/*
 * Wraps the list of physical disks under the JSON key disks; FromJson builds the nested
 * PhysicalDisk and Partition objects along with it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class DiskInfo
    {
        /// <summary>
        /// Null when the key is absent, and then serialized as null rather than as an empty array.
        /// </summary>
        [JsonProperty("disks")]
        public IList<PhysicalDisk> Disks { get; set; }
        
        public static DiskInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<DiskInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
