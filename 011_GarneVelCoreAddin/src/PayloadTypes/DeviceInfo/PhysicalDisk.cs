/*
 * Describes one physical disk: maker, model, serial number, bus, drive and disk type strings,
 * total and available bytes, and its partitions. Json.NET builds the nested Partition list during
 * FromJson, and ToString and ToJson return the same JSON text.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class PhysicalDisk
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// The key is serialnumber in lower case, unlike serialNumber in BiosInfo and MemoryInfo.
        /// </summary>
        [JsonProperty("serialnumber")]
        public string Serialnumber { get; set; }

        [JsonProperty("busType")]
        public string BusType { get; set; }

        [JsonProperty("driveType")]
        public string DriveType { get; set; }

        [JsonProperty("diskType")]
        public string DiskType { get; set; }

        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        /// <summary>
        /// Null rather than empty when the JSON lacks the key.
        /// </summary>
        [JsonProperty("partitions")]
        public IList<Partition> Partitions { get; set; }

        public static PhysicalDisk FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<PhysicalDisk>(jsonPayload);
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
