/*
 * Gathers disk and memory figures from WMI and Windows performance counters and keeps the latest
 * results on one shared instance. DiskInfo walks each physical disk to its partitions and then to
 * their logical drives, adding one entry per drive. MemoryInfo reads the installed, OS-visible,
 * available, committed, cached and pool sizes, and GetCachedMemory supplies the cached figure.
 * Each public method publishes a new anonymous object only after all its steps succeed, and
 * callers read it through DISKData or MemoryData after calling the matching method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;


namespace DeviceSettingsHeartbeatAddin.UserEngagementData
{
    public class DISKMemoryAgent
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first access to Instance, and its default
        /// mode is thread-safe, so concurrent first callers get the same object.
        /// </summary>
        private static readonly Lazy<DISKMemoryAgent> _instance = new Lazy<DISKMemoryAgent>(() => new DISKMemoryAgent());

        public static DISKMemoryAgent Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Both stay null until the matching method succeeds once. A later failed call leaves the
        /// earlier value in place, and UserEngagementDataAgent skips any that are null.
        /// </summary>
        private object diskData = null;
        private object memoryData = null;
        public object DISKData { get { return this.diskData; } }
        public object MemoryData { get { return this.memoryData; } }
        /// <summary>
        /// One list is reused across calls and published by reference inside diskData, so the Clear
        /// at the start of the next DiskInfo also empties the list seen through the earlier
        /// DISKData.
        /// </summary>
        List<object> partitionList = new List<object>();

        private DISKMemoryAgent()
        {

        }

        public void DiskInfo()
        {
            partitionList.Clear();

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        string model = disk["Model"]?.ToString()??"";
                        string serialNumber = disk["SerialNumber"]?.ToString() ?? "";
                        string interfaceType = disk["InterfaceType"]?.ToString() ?? "";

                        string diskId = disk["DeviceID"].ToString();
                        // The ASSOCIATORS OF query follows the disk-to-partition link class, so
                        // only this disk's partitions come back. The braces are doubled to escape
                        // them in the interpolated string.
                        using (var partitionSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{diskId}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                        {
                            foreach (ManagementObject partition in partitionSearcher.Get())
                            {
                                string partitionId = partition["DeviceID"].ToString();
                                // A second hop maps each partition to its logical drives; a
                                // partition with no drive gives no rows and so adds no entry.
                                using (var logicalDiskSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionId}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                                {
                                    foreach (ManagementObject logicalDisk in logicalDiskSearcher.Get())
                                    {
                                        string driveLetter =logicalDisk["DeviceID"]?.ToString() ?? ""; 

                                        string totalSpace = "";
                                        string freeSpace = "";
                                        // Convert.ToUInt64 turns a null property into 0, so a
                                        // drive that reports no size shows as 0GB instead of
                                        // throwing.
                                        ulong size = Convert.ToUInt64(logicalDisk["Size"]);
                                        ulong free = Convert.ToUInt64(logicalDisk["FreeSpace"]);
                                        // Integer division truncates to whole gibibytes:
                                        // 512110190592 bytes divided by 1073741824 gives 476,
                                        // shown as 476GB, and anything under one gibibyte shows as
                                        // 0GB.
                                        totalSpace = string.Format("{0}GB", size / (1024 * 1024 * 1024));
                                        freeSpace = string.Format("{0}GB", free / (1024 * 1024 * 1024));
                                        // Each entry repeats the parent disk's model, serial
                                        // number and interface, so a disk with three drives gives
                                        // three entries that share those fields.
                                        partitionList.Add(new { FreeSpace = freeSpace, DriveLetter = driveLetter, TotalSpace = totalSpace, SerialNumber = serialNumber, InterfaceType = interfaceType, Model = model });
                                    }
                                }
                            }
                        }

                    }
                }
                // This assignment is reached only after every disk has been walked, so an
                // exception above leaves diskData as it was.
                diskData = new { DiskData = "DiskData", PartitionList = partitionList };
            }
            catch (Exception ex)
            {
                // Only the message is logged and the method returns normally, so callers can spot
                // a failure only by a stale or null DISKData.
                LogUtil.Logger.Error("DISKMemoryAgent DiskInfo -  Exception is: " + ex.Message);

            }

        }

        public void MemoryInfo()
        {
            try
            {
                string memoryCapacity = string.Empty;
               
                string OSVisibleCapacity = string.Empty;
                string availableMemory = string.Empty;
                string committedMemory = string.Empty;
                string cachedMemory = string.Empty;
                string pagedMemory = string.Empty;
                string nonPagedMemory = string.Empty;
  
                double capacitySum = 0;

                string capacityQuery = "SELECT Capacity FROM Win32_PhysicalMemory";
                ObjectQuery query = new ObjectQuery(capacityQuery);
                ManagementObjectSearcher capacitySearcher = new ManagementObjectSearcher(capacityQuery);
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // Capacity is in bytes, and the string is rebuilt from the running total on
                    // every pass, so after the loop it holds the sum. For example, two
                    // 8589934592-byte modules give 17179869184 bytes, or 16.0GB; with no rows it
                    // stays empty.
                    foreach (ManagementObject obj in capacitySearcher.Get())
                    {
                        capacitySum += Convert.ToDouble(obj["Capacity"]);
                        memoryCapacity = (capacitySum / (1024.0 * 1024.0 * 1024.0)).ToString("F1") + "GB";
                    }
                }
                LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Memory Capacity: " + memoryCapacity);

               
                string visibleMemoryQuery = "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem";
                ObjectQuery visiblequery = new ObjectQuery(visibleMemoryQuery);
                using (var searcher1 = new ManagementObjectSearcher(visiblequery))
                {
                    foreach (ManagementObject obj in searcher1.Get())
                    {
                        // TotalVisibleMemorySize is in kilobytes, so dividing by 1024 twice gives
                        // gibibytes: 16624900 KB becomes 15.9GB.
                        ulong visibleCapacity = (ulong)obj["TotalVisibleMemorySize"];
                        OSVisibleCapacity = (visibleCapacity / (1024.0 * 1024.0)).ToString("F1") + "GB";
                    }
                    LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Total Visible Memory: " + OSVisibleCapacity);

                }

               
                using (PerformanceCounter availableMemoryCounter = new PerformanceCounter("Memory", "Available Bytes"))
                {
                    availableMemory = (availableMemoryCounter.RawValue / (1024.0 * 1024.0 * 1024.0)).ToString("F1") + "GB";
                    LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Available memory: " + availableMemory);
                }
                using (PerformanceCounter committedMemoryCounter = new PerformanceCounter("Memory", "Committed Bytes"))
                using (PerformanceCounter commitLimitCounter = new PerformanceCounter("Memory", "Commit Limit"))
                {
                    double committedMemorybytes = committedMemoryCounter.RawValue / 1024.0 / 1024.0 / 1024.0;
                    double commitLimitbytes = commitLimitCounter.RawValue / 1024.0 / 1024.0 / 1024.0;
                    // Committed bytes are shown against the commit limit in one string, such as
                    // 9.6/18.3 GB, unlike the single-value fields.
                    committedMemory = $"{committedMemorybytes:F1}/{commitLimitbytes:F1} GB";
                    LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Committed memory: " + committedMemory);

                }

                cachedMemory = GetCachedMemory().ToString("F1") + "GB";
                LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Cached memory: " + cachedMemory);

                using (PerformanceCounter pagedMemoryCounter = new PerformanceCounter("Memory", "Pool Paged Bytes"))
                {
                    pagedMemory = (pagedMemoryCounter.RawValue / (1024.0 * 1024.0 * 1024.0)).ToString("F1") + "GB";
                    LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Paged pool memory: " + pagedMemory);

                }

                using (PerformanceCounter nonPagedMemoryCounter = new PerformanceCounter("Memory", "Pool Nonpaged Bytes"))
                {
                    nonPagedMemory = (nonPagedMemoryCounter.RawValue / (1024.0 * 1024.0 * 1024.0)).ToString("F1") + "GB";
                    LogUtil.Logger.Info("DISKMemoryAgent MemoryInfo -  Non-paged pool memory: " + nonPagedMemory);

                }
                // This object is built only when every query and counter above has succeeded. If
                // any one fails, all values read so far are dropped and the earlier memoryData is
                // kept.
                memoryData = new
                {
                    MemoryData = "MemoryData",
                    MemoryCapacity = memoryCapacity,
                    OSVisibleCapacity = OSVisibleCapacity,
                    AvailableMomery = availableMemory,
                    CommittedMemory = committedMemory,
                    CachedMemory = cachedMemory,
                    PagedMemory = pagedMemory,
                    NonPagedMemory = nonPagedMemory
                };


            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("DISKMemoryAgent MemoryInfo -  Exception is: " + ex.Message);

            }
        }

        /// <summary>
        /// Adds the three standby cache counters and the modified page list, each converted to
        /// gibibytes first. For example, 2.0, 0.5, 0.3 and 0.2 sum to 3.0, which MemoryInfo prints
        /// as 3.0GB. A counter that cannot be opened throws to MemoryInfo's catch.
        /// </summary>
        private double GetCachedMemory()
        {
            double standbyet = 0;
            double standbyreserve = 0;
            double standbycore = 0;
            double modifiedListbyte = 0;
            double cachedMemory = 0;
            using (var cache = new PerformanceCounter("Memory", "Standby Cache Normal Priority Bytes"))
            {
                standbyet = cache.RawValue / 1024.0 / 1024.0 / 1024.0;
            }
            using (var cache = new PerformanceCounter("Memory", "Standby Cache Reserve Bytes"))
            {
                standbyreserve = cache.RawValue / 1024.0 / 1024.0 / 1024.0;
            }
            using (var cache = new PerformanceCounter("Memory", "Standby Cache Core Bytes"))
            {
                standbycore = cache.RawValue / 1024.0 / 1024.0 / 1024.0;
            }
            using (var cache = new PerformanceCounter("Memory", "Modified Page List Bytes"))
            {
                modifiedListbyte = cache.RawValue / 1024.0 / 1024.0 / 1024.0;
            }
            cachedMemory = standbyet + standbyreserve + standbycore + modifiedListbyte;
            return cachedMemory;
        }
    }
}
