using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using GarneVel.CoreAddin.PayloadTypes.DeviceInfo;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    // The VantageService.DeviceInfo commands: this machine's firmware, processor, OS and memory, its disks, its
    // memory use, and samples of its load (CPU, memory, network throughput) over an interval.

    public class MachineInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var smbios = Device.Smbios;
            var memory = Device.MemoryUsage;
            var info = new MachineInfo
            {
                DeviceId = smbios.EvritraDeviceId,
                Bios = new BiosInfo
                {
                    Manufacturer = smbios.Manufacturer, BiosVersion = smbios.BiosVersion, BiosDate = smbios.BiosDate,
                    Family = smbios.Family, Sku = smbios.Sku, Mtm = smbios.Mtm, Mt = smbios.Mt, Brand = smbios.Brand,
                    SubBrand = smbios.SubBrand, SerialNumber = smbios.EvritraSerialNumber
                },
                Cpu = new CpuInfo
                {
                    Name = Device.Processor.Name, Type = Device.Processor.ProcessorArchitecture,
                    AddressWidth = Environment.Is64BitOperatingSystem ? "64" : "32"
                },
                Os = new OperatingSystemInfo
                {
                    Name = Device.Os.OsName, Version = Device.Os.OsFullVersion,
                    Bitness = Environment.Is64BitOperatingSystem ? "64" : "32", Geo = Device.Os.CurrentGeo,
                    Locale = Device.Os.CurrentLocale,
                    LastBootTime = DateTime.Now.AddMilliseconds(-Environment.TickCount).ToString("o")
                },
                DeviceSpec = new DeviceSpecInfo { DeviceName = Environment.MachineName, DeviceId = smbios.EvritraDeviceId },
                Memories = new List<MemoryInfo> { new MemoryInfo { SizeInBytes = memory.TotalSizeInBytes } }
            };
            return new Response { ErrorCode = 0, Payload = info.ToJson() };
        }
    }

    public class DiskInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var partitions = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => new Partition
            {
                DriveLetter = d.Name, SizeInBytes = d.TotalSize, AvaliableSize = d.AvailableFreeSpace
            }).ToList();
            var disk = new PhysicalDisk
            {
                DriveType = DriveType.Fixed.ToString(), Partitions = partitions,
                SizeInBytes = partitions.Sum(p => p.SizeInBytes), AvaliableSize = partitions.Sum(p => p.AvaliableSize)
            };
            return new Response { ErrorCode = 0, Payload = new DiskInfo { Disks = new List<PhysicalDisk> { disk } }.ToJson() };
        }
    }

    public class MemoryInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return new Response { ErrorCode = 0, Payload = LoadSampler.MemoryUsage().ToJson() };
        }
    }

    public class SystemMonitorCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var sample = LoadSampler.Sample(payload);
            var metrics = new SystemMetrics
            {
                CpuLoad = sample.CpuLoad,
                MemoryUsage = LoadSampler.MemoryUsage(),
                Networks = sample.Networks.Select(n => new NetworkInfo
                {
                    Name = n.Name, IsWlan = n.IsWlan, Speed = n.Speed, DownloadSpeed = n.Download, UploadSpeed = n.Upload
                }).ToList()
            };
            return new Response { ErrorCode = 0, Payload = JsonConvert.SerializeObject(metrics) };
        }
    }

    public class PerformanceInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var sample = LoadSampler.Sample(payload);
            var metrics = new SystemPerformanceMetrics
            {
                CpuLoad = sample.CpuLoad,
                MemoryUsage = LoadSampler.MemoryUsage(),
                NetworkSpeed = sample.Networks.Select(n => new NetworkAdapterInfo
                {
                    Name = n.Name, DownloadSpeed = n.Download / 1024, UploadSpeed = n.Upload / 1024
                }).ToList()
            };
            return new Response { ErrorCode = 0, Payload = JsonConvert.SerializeObject(metrics) };
        }
    }

    internal static class LoadSampler
    {
        internal class Network
        {
            public string Name;
            public bool IsWlan;
            public long Speed;
            public double Download;
            public double Upload;
        }

        internal class Result
        {
            public double CpuLoad;
            public List<Network> Networks;
        }

        internal static MemoryUsageInfo MemoryUsage()
        {
            var memory = Device.MemoryUsage;
            return new MemoryUsageInfo { TotalSizeInBytes = memory.TotalSizeInBytes, AvaliableSize = memory.AvaliableSize };
        }

        /// <summary>
        /// CPU load (percent) and each active adapter's bytes per second, measured over the request's intervalMs
        /// (1000 when absent or not positive).
        /// </summary>
        internal static Result Sample(string payload)
        {
            var request = string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<SystemPerformanceMonitorRequest>(payload);
            var interval = request?.IntervalMs > 0 ? request.IntervalMs : 1000;
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            var before = adapters.Select(n => n.GetIPv4Statistics()).Select(s => (s.BytesReceived, s.BytesSent)).ToList();
            float cpu;
            using (var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                counter.NextValue();
                Thread.Sleep(interval);
                cpu = counter.NextValue();
            }

            var seconds = interval / 1000.0;
            return new Result
            {
                CpuLoad = cpu,
                Networks = adapters.Select((n, i) =>
                {
                    var now = n.GetIPv4Statistics();
                    return new Network
                    {
                        Name = n.Name, IsWlan = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, Speed = n.Speed,
                        Download = (now.BytesReceived - before[i].BytesReceived) / seconds,
                        Upload = (now.BytesSent - before[i].BytesSent) / seconds
                    };
                }).ToList()
            };
        }
    }
}
