/*
 * Performance sample holding per-adapter speeds, memory usage, and numeric CPU load, CPU clock and
 * GPU utilization. Each numeric setter rounds to two decimals, and because Json.NET assigns
 * through setters, values read by FromJson are rounded too. ToString and ToJson match.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class SystemPerformanceMetrics
    {
        /// <summary>
        /// Uses NetworkAdapterInfo, with KBps keys, where SystemMetrics uses NetworkInfo.
        /// </summary>
        [JsonProperty("networkSpeed")]
        public IList<NetworkAdapterInfo> NetworkSpeed { get; set; }

        [JsonProperty("memoryUsage")]
        public MemoryUsageInfo MemoryUsage { get; set; }

        private double _cpuLoad;
        
        [JsonProperty("cpuLoad")]
        public double CpuLoad
        {
            get => _cpuLoad;
            set => _cpuLoad = Math.Round(value, 2);
        }

        private double _cpuGhz;
        
        [JsonProperty("cpuGhz")]
        public double CpuGhz
        {
            get => _cpuGhz;
            set =>_cpuGhz = Math.Round(value, 2);
        }

        private double _gpuUtilization;
        
        [JsonProperty("gpuUtilization")]
        public double GpuUtilization
        {
            get => _gpuUtilization;
            // A GPU reading of 85.004 is stored as 85.
            set => _gpuUtilization = Math.Round(value, 2);
        }

        public static SystemPerformanceMetrics FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemPerformanceMetrics>(jsonPayload);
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
