/*
 * Collects a hardware and operating-system snapshot of the local Windows machine, mostly through
 * WMI queries, and converts byte counts to gigabytes. GetComputeInfo calls the single-value
 * readers one after another, each inside its own try block, so a failing WMI class only leaves its
 * own field unset. GetComputeInfoAsync runs that collection on the thread pool, then adds CPU load
 * and CPU name and core count. CPU load is sampled by running typeperf through cmd.exe in
 * RunCommandAsync, and the name and core count come from WMI. Query and its GetWin32_ wrappers
 * return raw property dictionaries instead of DTOs. No static state is kept between calls.
 */
using Evritra.VantageService.Utilities;
using ValdeRel.Models;
using ValdeRel.Models.Device;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRel.Utils
{
    /// <summary>
    /// Stateless helpers: apart from the ToGB extension on ulong, every method builds its own WMI
    /// searcher or child process on each call.
    /// </summary>
    public static class DeviceHelper
    {
        /// <summary>
        /// 转换为GB
        /// 原本的单位是Byte
        /// 1GB≈1024x1024x1024B
        /// </summary>
        public static Decimal ToGB(this ulong size)
        {
            // Divides by 1,073,741,824 (1024^3) in double arithmetic and rounds to two places. For
            // example, 8,589,934,592 bytes gives 8.00 and 1,610,612,736 gives 1.50. The product
            // 1024*1024*1024 still fits in int, so it does not overflow.
            return (Decimal)Math.Round(size * 1.0 / (1024 * 1024 * 1024), 2);
        }

        /// <summary>
        /// 获取当前设备的信息
        /// 异步执行太容易死掉
        /// </summary>
        /// <returns></returns>
        public static async Task<ComputerSystemInfo> GetComputeInfoAsync(CancellationToken cancellationToken, int timeOut = 15000)
        {
            // The WMI collection is synchronous, so it is pushed onto the thread pool. If the
            // token is already cancelled before the work starts, awaiting Task.Run throws instead
            // of returning a partial result.
            ComputerSystemInfo resultDto = await Task.Run(() =>
              {
                  return GetComputeInfo(cancellationToken);
              }, cancellationToken);
            // When cancellation arrives during collection, the static fields are returned as they
            // are and CpuData and CPU stay unset.
            if (cancellationToken.IsCancellationRequested)
            {
                return resultDto;
            }
            try
            {
                #region CPU数据
                // GetCpuUsageEx returns a new CPUDto, which replaces CpuData here. The core count
                // is written into it only afterwards; reversing these steps would lose the core
                // count.
                resultDto.CpuData = await GetCpuUsageEx(cancellationToken, timeOut);
                var info = GetCpuInfo();
                // GetCpuInfo always returns an object, even when its query failed. In that case
                // Name and CpuCoreCount keep their defaults.
                if (info != null)
                {
                    resultDto.CPU = info.Name;
                    resultDto.CpuData.CpuCoreCount = info.CpuCoreCount;
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Only failures from the CPU steps land here, and every field filled before the
                // failure stays in the returned object.
                LogUtil.Logger.Error($"GetHDDInfo error message is {ex.Message}");
            }
            return resultDto;
        }

        /// <summary>
        /// 同步方式执行
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static ComputerSystemInfo GetComputeInfo(CancellationToken cancellationToken)
        {
            // Every reader below calls ToString on a WMI property, which throws when the property
            // is null. The separate try blocks keep such a failure from discarding the fields read
            // before or after it.
            ComputerSystemInfo resultDto = new ComputerSystemInfo();
            try
            {
                //获取设备序列号
                resultDto.SerialNumber = GetSerialNumber();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetSerialNumber error message is {ex.Message}");
            }
            try
            {
                //获取设备型号
                resultDto.ProuctModel = GetProductInfo();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetProductInfo error message is {ex.Message}");
            }
            try
            {
                //获取操作系统
                resultDto.OperatingSystem = GetOperatingSystem();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetOperatingSystem error message is {ex.Message}");
            }
            try
            {
                //这里只取第一个内存
                var ramDtoArr = GetMemoryInfo();
                // GetMemoryInfo yields at most one entry. An empty list leaves Memory unset.
                if (ramDtoArr.Count > 0)
                {
                    resultDto.Memory = ramDtoArr[0];
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetMemoryInfo error message is {ex.Message}");
            }
            try
            {
                // GetManufacture throws FormatException when the first eight characters of the
                // BIOS release date are not a yyyyMMdd value. That is caught below, and both
                // fields stay unset.
                var (manufacture, ManufactureDate) = GetManufacture();
                resultDto.Manufacture = manufacture;
                resultDto.ManufactureDate = ManufactureDate;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetManufacture error message is {ex.Message}");
            }
            try
            {
                // Holds one entry per local fixed disk. Sizes are already converted to GB by
                // GetHDDInfo.
                resultDto.HardDisks = GetHDDInfo();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetHDDInfo error message is {ex.Message}");
            }

            try
            {
                // Video controllers are read last. GetVidioControlDto catches its own errors, so
                // this catch only sees failures outside its loop.
                resultDto.VideoControllers = GetVidioControlDto();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetVidioControlDto error message is {ex.Message}");
            }
            return resultDto;
        }

        /// <summary>
        /// 获取设备序列号
        /// </summary>
        public static string GetSerialNumber()
        {
            // Stays empty when Win32_BIOS yields no instances.
            string serialNumber = string.Empty;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    // The break keeps only the first instance's value. The same first-instance
                    // pattern is used by the other single-value readers below.
                    serialNumber = mObject["SerialNumber"].ToString();
                    break;
                }
            }
            return serialNumber;
        }

        /// <summary>
        /// 获取设备型号
        /// </summary>
        public static string GetComputerModel()
        {
            string model = string.Empty;
            // Returns the Name property of the first Win32_ComputerSystem instance, or an empty
            // string when there is none.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_ComputerSystem"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    model = mObject["Name"].ToString();
                    break;
                }
            }
            return model;
        }

        /// <summary>
        /// 获取操作系统（PS和WA无法判断才用了注册表）
        /// </summary>
        public static string GetOperatingSystem()
        {
            string os = string.Empty;
            // Caption holds the operating system's display name. Only the first instance is read.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    os = mObject["Caption"].ToString();
                    break;
                }
            }
            return os;
        }

        /// <summary>
        /// 获取RAM信息
        /// </summary>
        public static List<HardDiskDto> GetMemoryInfo()
        {
            // Builds at most one entry. The first module with a nonzero capacity supplies Model.
            // The operating system's total and free memory then overwrite its sizes, so Size ends
            // up as visible system memory, not that module's capacity.
            var memories = new List<HardDiskDto>();
            string model = string.Empty;
            ulong capacity = 0;

            #region 定义语句
            //查询物理内存信息
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PartNumber, Capacity FROM Win32_PhysicalMemory"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    model = mo["PartNumber"].ToString();
                    // capacity is a running sum, so a leading module that reports 0 is passed
                    // over. The loop stops at the first positive total, and the entry's Size is
                    // the capacity of that module alone.
                    capacity += (ulong)mo["Capacity"];

                    if (capacity > 0)
                    {
                        var dto = new HardDiskDto()
                        {
                            Model = model.Trim(),
                            Size = (ulong)mo["Capacity"],
                        };
                        memories.Add(dto);
                        break;
                    }
                }
            }

            //查询可用内存的大小
            int count = 0; ulong total = 0; ulong avail = 0;
            using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject mo in searcher2.Get())
                {
                    // Guards against indexing past the list. When no module was found the list is
                    // empty, and the operating-system values are dropped.
                    if (count >= memories.Count)
                    {
                        break;
                    }
                    // Win32_OperatingSystem reports both values in kilobytes, hence the
                    // multiplication by 1024 to get bytes.
                    avail = (ulong)mo["FreePhysicalMemory"] * 1024; // unit KB
                    ulong full = (ulong)mo["TotalVisibleMemorySize"] * 1024; // unit KB
                    total = full - avail;

                    memories[count].Size = full;
                    memories[count].FreeSize = avail;
                    memories[count].UsedSize = total;
                    // The ratio is taken while the values are still bytes. For example,
                    // TotalVisibleMemorySize 16,000,000 and FreePhysicalMemory 4,000,000 give
                    // 16,384,000,000 and 4,096,000,000 bytes. That leaves 12,288,000,000 used and
                    // a UsedRate of 0.75.
                    memories[count].UsedRate = (float)(memories[count].UsedSize / memories[count].Size);
                    //进行单位的转换
                    memories[count].Size = ToGB(full);
                    memories[count].FreeSize = ToGB(avail);
                    memories[count].UsedSize = ToGB(total);
                    count++;
                }
            }
            #endregion

            return memories;
        }

        /// <summary>
        /// 获取内存安装日期
        /// </summary>
        public static string GetMemoryInstallDate()
        {
            string date = string.Empty;
            // Reads InstallDate of the first physical memory module only. A null value throws from
            // ToString, and the exception reaches the caller.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT InstallDate FROM Win32_PhysicalMemory"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    date = mObject["InstallDate"].ToString();
                    break;
                }
            }
            return date;
        }

        /// <summary>
        /// 获取热扩展内存
        /// </summary>
        public static string GetMemoryHotSwappable()
        {
            string hotSwappable = string.Empty;
            // Returns the first module's HotSwappable value as text, or an empty string when no
            // module is listed.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT HotSwappable FROM Win32_PhysicalMemory"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    hotSwappable = mObject["HotSwappable"].ToString();
                    break;
                }
            }
            return hotSwappable;
        }

        /// <summary>
        /// 获取内存生产厂家
        /// </summary>
        public static string GetMemoryManufacturer()
        {
            string manufacturer = string.Empty;
            // Returns the manufacturer of the first memory module only. Other modules may differ.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_PhysicalMemory"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    manufacturer = mObject["Manufacturer"].ToString();
                    break;
                }
            }
            return manufacturer;
        }

        /// <summary>
        /// 查看HDD信息
        /// </summary>
        public static List<HardDiskDto> GetHDDInfo()
        {
            // One entry per local fixed disk (DriveType 3) with a nonzero size. Model is always
            // left empty.
            var hDisks = new List<HardDiskDto>();
            //Win32_LogicalDisk DriveType为3表示正常的磁盘驱动器
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Size is unboxed as ulong to match the WMI uint64 type. A zero size is
                    // skipped, which also keeps the ratio below from dividing by zero.
                    if ((ulong)mo["Size"] > 0)
                    {
                        var dto = new HardDiskDto();
                        dto.Model = "";
                        dto.Size = (ulong)mo["Size"];
                        dto.FreeSize = (ulong)mo["FreeSpace"];
                        dto.UsedSize = (UInt64)(mo["Size"]) - (UInt64)(mo["FreeSpace"]);
                        // The ratio comes from byte counts before conversion. For example, Size
                        // 274,877,906,944 and FreeSpace 68,719,476,736 give UsedSize
                        // 206,158,430,208 and UsedRate 0.75.
                        dto.UsedRate = (float)(dto.UsedSize / dto.Size);
                        //扩展Size变量的含义，进行转换
                        dto.FreeSize = ToGB((UInt64)(mo["FreeSpace"]));
                        dto.UsedSize = ToGB((UInt64)(mo["Size"]) - (UInt64)(mo["FreeSpace"]));
                        // The same disk then stores FreeSize 64.00, UsedSize 192.00 and Size
                        // 256.00 GB, overwriting the byte values.
                        dto.Size = ToGB((UInt64)(mo["Size"]));

                        hDisks.Add(dto);
                    }
                }
            }
            return hDisks;
        }

        /// <summary>
        /// 获取制造厂、制造日期
        /// </summary>
        public static (string manufacture, string ManufactureDate) GetManufacture()
        {
            string manufacture = ""; string ManufactureDate = ""; //制造日期 yyyyMMdd
            // Manufacturer and release date both come from the first Win32_BIOS instance.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, ReleaseDate FROM Win32_Bios"))
            {
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    manufacture = mObject["Manufacturer"].ToString();
                    ManufactureDate = mObject["ReleaseDate"].ToString();
                    break;
                }
            }

            // ReleaseDate is a CIM datetime string that starts with yyyyMMdd followed by time and
            // offset, so its first eight characters are reformatted as yyyy-MM-dd. A shorter
            // value, including the empty string left when no BIOS row exists, is returned
            // unchanged.
            if (ManufactureDate.Length >= 8)
            {
                DateTime dt = DateTime.ParseExact(ManufactureDate.Substring(0, 8), "yyyyMMdd", null);
                return (manufacture, dt.ToString("yyyy-MM-dd"));
            }
            return (manufacture, ManufactureDate);
        }


        #region 下面是获取设备Product信息的代码。目前只用到了Product字段，作为TC模式下分辨设备的设备型号
        /// <summary>
        /// 支持
        /// PS：Win10无法判断Product字段，Win7可以判断Product字段了（猜测是微软的bug）
        /// </summary>
        public static string GetProductInfo()
        {
            string productModel = string.Empty;
            //根据Win7未处理的bug提供以下方法
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_ComputerSystemProduct"))
            {
                // Returns the Version of the first Win32_ComputerSystemProduct instance, or an
                // empty string when the query yields none.
                foreach (var bObject in searcher.Get())
                {
                    ManagementObject mObject = (ManagementObject)bObject;
                    return mObject["Version"].ToString();
                }
            }
            return string.Empty;
        }
        #endregion


        #region 下方是获取CPU、视频控制器信息的代码


        public static CPUDto GetCpuInfo()
        {
            // The loop has no break. On a machine with several Win32_Processor instances, the last
            // one's Name and NumberOfCores win, so CpuCoreCount is per processor, not a total.
            CPUDto resultDto = new CPUDto();
            try
            {
                string product = string.Empty;
                //根据Win7未处理的bug提供以下方法
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,NumberOfCores FROM Win32_Processor"))
                {
                    foreach (var bObject in searcher.Get())
                    {
                        ManagementObject mObject = (ManagementObject)bObject;
                        // Each property is null-checked, so a processor row missing one value
                        // still fills the other.
                        if (mObject["Name"] != null)
                        {
                            product = mObject["Name"].ToString().TrimEnd();

                            resultDto.Name = product;
                        }
                        if (mObject["NumberOfCores"] != null)
                        {
                            int core = 0;
                            // TryParse sets core to 0 when the text is not an integer, so a bad
                            // value reads as 0 cores.
                            int.TryParse(mObject["NumberOfCores"].ToString().Trim(), out core);
                            resultDto.CpuCoreCount = core;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetCpuInfo error  message is {ex.Message}");
            }

            return resultDto;
        }




        /// <summary>
        /// 运行cmd 命令并且返回执行结果
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        private async static Task<string> RunCommandAsync(string command, CancellationToken cancellationToken, int timeOut)
        {
            string output = string.Empty;
            using (Process process = new Process())
            {
                // The command runs through cmd.exe /c so that shell syntax, such as the findstr
                // pipe built by GetCpuUsageEx, is interpreted. Redirecting the streams requires
                // UseShellExecute to be false, and CreateNoWindow keeps a console window from
                // appearing.
                process.StartInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                process.Start();

                // 异步读取标准输出流
                process.BeginOutputReadLine();
                // 异步读取错误输出流
                process.BeginErrorReadLine();

                // Standard output and standard error are appended to one string in arrival order.
                // Error lines carry an ERROR: prefix.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // 处理实时输出  
                        output += e.Data + Environment.NewLine;
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // 处理实时错误输出  
                        output += "ERROR: " + e.Data + Environment.NewLine;
                    }
                };

                // 等待进程退出  
                process.WaitForExit();
            }


            // Every captured line ends with Environment.NewLine, which GetCpuUsageEx strips from
            // the value it parses.
            return output;
        }


        /// <summary>
        /// 获取当前设备的cpu信息(推荐使用)
        /// </summary>
        public static async Task<CPUDto> GetCpuUsageEx(CancellationToken cancellationToken, int timeOut)
        {
            var resultDto = new CPUDto();
            // typeperf takes one sample (-sc 1) after a one-second interval (-si 1) and prints
            // CSV. findstr keeps only lines that contain a digit, which drops typeperf's status
            // text.
            string command = "typeperf \"\\Processor Information(_Total)\\% Processor Utility\"";
            command += "  -si 1 -sc 1";
            command += " | findstr /R \"[0-9]\"";
            try
            {
                var task = RunCommandAsync(command, cancellationToken, timeOut);
                // This check only sees a task that is already cancelled at the moment it is
                // returned.
                if (task.IsCanceled)
                {
                    return resultDto;
                }
                var result = await task;
                string val = null;
                float cpuUsage = -1;

                // The last comma-separated field of the whole output is the sample value of the
                // final data line. For example, a line ending ,"12.5" yields 12.5 once the quotes
                // and CRLF are removed.
                if (!string.IsNullOrEmpty(result) && result.Contains(","))
                {
                    val = result.Split(',').LastOrDefault();
                    val = val.Replace("\"", "");
                    val = val.Replace("\r\n", "");
                }

                // On failure, including a null val, TryParse writes 0 over the initial -1, so an
                // unreadable sample reports 0 usage.
                float.TryParse(val, out cpuUsage);

                // typeperf reports a percentage, and dividing by 100 stores a fraction, so 12.5
                // becomes 0.125. CpuCount is the number of logical processors.
                resultDto.UseRate = cpuUsage / 100.0f;
                resultDto.CpuCount = Environment.ProcessorCount;
                return resultDto;
            }
            catch (Exception)
            {
                LogUtil.Logger.Error($"RunCommandAsync error message is {command}");
            }

            return resultDto;
        }

        /// <summary>
        /// 获取当前设备的cpu信息
        /// </summary>
        public static async Task<CPUDto> GetCpuUsage()
        {
            // 获取当前设备的CPU使用率
            float cpuUsage = 0;
            // A PerformanceCounter's first NextValue has no earlier sample to compare against, so
            // a second read after a one-second pause gives the real value. This blocks the calling
            // thread for that second. UseRate here is a percentage from 0 to 100, unlike the
            // fraction returned by GetCpuUsageEx.
            PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            cpuCounter.NextValue();
            // 等待一段时间以获取更准确的CPU使用率数据
            System.Threading.Thread.Sleep(1000);
            cpuUsage = cpuCounter.NextValue();
            return new CPUDto()
            {
                CpuCount = Environment.ProcessorCount,
                UseRate = cpuUsage
            };
        }

        /// <summary>
        /// 采集设备上的一项或多项信息
        /// </summary>
        /// <param name="query">SQL查询语句，如：'SELECT * FROM Win32_BaseBoard'</param>
        public static Dictionary<string, object> Query(string query)
        {
            // The shape depends on how many instances match. With one instance, its properties are
            // flattened into the result. With more, each instance becomes a nested
            // Dictionary<string, string> keyed "0", "1" and so on. With none, the result is empty.
            var keyValuePairs = new Dictionary<string, object>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                // Get() is called twice, so the query runs once for counting and again for
                // enumeration.
                int count = searcher.Get().Count;
                int i = 0;
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (count > 1)
                    {
                        var dic = new Dictionary<string, string>();
                        foreach (PropertyData propertyData in mo.Properties)
                        {
                            // Values are stored as strings, or null where WMI has no value.
                            dic.Add(propertyData.Name, propertyData.Value?.ToString());
                        }
                        keyValuePairs.Add(i.ToString(), dic);
                        i++;
                    }
                    else
                    {
                        foreach (PropertyData propertyData in mo.Properties)
                        {
                            keyValuePairs.Add(propertyData.Name, propertyData.Value?.ToString());
                        }
                    }
                }
            }
            return keyValuePairs;

        }


        /// <summary>
        /// 获取处理器信息
        /// </summary>
        /// <returns></returns>
        public static object GetWin32_Processor()
        {
            // The GetWin32_ wrappers return Query's dictionary typed as object, so callers must
            // expect either the flat or the nested shape.
            return Query("SELECT * FROM Win32_Processor");
        }

        /// <summary>
        /// 获取硬盘信息
        /// </summary>
        /// <returns></returns>
        public static object GetWin32_LogicalDisk()
        {
            // Uses the same DriveType=3 filter as GetHDDInfo, but returns every property as text.
            return Query("SELECT * FROM Win32_LogicalDisk WHERE DriveType=3");
        }


        /// <summary>
        /// 获取主板信息
        /// </summary>
        /// <returns></returns>
        public static object GetWin32_BaseBoard()
        {
            return Query("SELECT * FROM Win32_BaseBoard");
        }

        /// <summary>
        /// 获取显示控制器的信息
        /// </summary>
        /// <returns></returns>
        public static object GetWin32_VideoController()
        {
            return Query("SELECT * FROM Win32_VideoController");
        }
        /// <summary>
        /// 显示控制器的信息
        /// </summary>
        public static List<VidioControlDto> GetVidioControlDto()
        {
            // One entry per Win32_VideoController. Missing text properties become "Unknown". An
            // exception stops the loop and returns the controllers gathered so far.
            var results = new List<VidioControlDto>();
            try
            {
                string graphicsCardName = string.Empty;

                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject videoController in searcher.Get())
                {
                    string name = videoController["Name"]?.ToString() ?? "Unknown";
                    var vmObj = videoController["AdapterRAM"];
                    double ram = 0;
                    if (vmObj != null)
                    {
                        ram = Convert.ToDouble(vmObj);
                        // Bytes are converted to GB without rounding, so 2,147,483,648 gives 2.0.
                        // A missing AdapterRAM leaves 0.
                        ram = ram / (1024 * 1024 * 1024); // Convert to GB
                    }

                    string adapterType = videoController["AdapterDACType"]?.ToString() ?? "Unknown";

                    var resultDto = new VidioControlDto()
                    {
                        Name = name,
                        VideoMemoryGB = ram,
                        AdapterDACType = adapterType,
                        Caption = videoController["Caption"]?.ToString() ?? "Unknown",
                        Description = videoController["Description"]?.ToString() ?? "Unknown"
                    };

                    results.Add(resultDto);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetVidioControlDto error message is {ex.Message}");
            }

            return results;
        }
        #endregion
    }
}
