/*
 * Gathers one machine's description into a single JSON document: a gaming flag, a device id, and
 * nested BIOS, CPU, OS, device spec and memory module objects. FromJson fills every nested type in
 * one pass, and ToString and ToJson return the same text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MachineInfo
    {
        [JsonProperty("isGaming")]
        public bool IsGaming { get; set; }
        
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        
        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }
        
        [JsonProperty("cpu")]
        public CpuInfo Cpu { get; set; }
        
        [JsonProperty("os")]
        public OperatingSystemInfo Os { get; set; }
        
        [JsonProperty("deviceSpec")]
        public DeviceSpecInfo DeviceSpec { get; set; }
        
        /// <summary>
        /// The wire key is memorys rather than the property name.
        /// </summary>
        [JsonProperty("memorys")]
        public IList<MemoryInfo> Memories { get; set; }
        
        public static MachineInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MachineInfo>(jsonPayload);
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
