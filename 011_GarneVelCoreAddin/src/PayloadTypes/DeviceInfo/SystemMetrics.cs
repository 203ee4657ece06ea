/*
 * Snapshot of live system figures: network connections, memory usage, CPU load and clock, and a
 * GPU object, converted through Json.NET. The CPU values pass through rounding setters, which
 * Json.NET also calls while deserializing, so both directions hold at most two decimals.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class SystemMetrics
    {
        [JsonProperty("networks")]
        public IList<NetworkInfo> Networks { get; set; }

        [JsonProperty("memoryUsage")]
        public MemoryUsageInfo MemoryUsage { get; set; }

        private double _cpuLoad;
        
        [JsonProperty("cpuLoad")]
        public double CpuLoad
        {
            get => _cpuLoad;
            // Math.Round uses banker's rounding by default; 37.1289 is stored as 37.13.
            set => _cpuLoad = Math.Round(value, 2);
        }

        private double _cpuGhz;
        
        [JsonProperty("cpuGhz")]
        public double CpuGhz
        {
            get => _cpuGhz;
            set =>_cpuGhz = Math.Round(value, 2);
        }

        [JsonProperty("gpu")]
        public Gpu Gpu { get; set; }

        public static SystemMetrics FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemMetrics>(jsonPayload);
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
