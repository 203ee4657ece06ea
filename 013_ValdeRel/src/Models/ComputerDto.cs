using ValdeRel.Models.Device;
using System;
using System.Collections.Generic;

namespace ValdeRel.Models
{
    /// <summary>
    /// 设备信息
    /// </summary>
    public class ComputerDto
    {
        /// <summary>
        /// 系列号
        /// </summary>
        public string SerialNumber { set; get; }
        /// <summary>
        /// Plain CPU text; the structured details are held in CpuData.
        /// </summary>
        public string CPU { set; get; }
        /// <summary>
        /// CPU详情
        /// </summary>
        public CPUDto CpuData { set; get; }
        /// <summary>
        /// 产品型号
        /// </summary>
        public string ProuctModel { set; get; }
        /// <summary>
        /// 操作系统
        /// </summary>
        public string OperatingSystem { set; get; }
        /// <summary>
        /// 制造商
        /// </summary>
        public string Manufacture { set; get; }
        /// <summary>
        /// 制造商日期
        /// </summary>
        public string ManufactureDate { set; get; }
        /// <summary>
        /// 硬盘
        /// </summary>
        public List<HardDiskDto> HardDisks { set; get; }
        /// <summary>
        /// 内存
        /// </summary>
        public HardDiskDto Memory { set; get; }
        /// <summary>
        /// 显卡
        /// </summary>
        public List<VidioControlDto> VideoControllers { set; get; }
    }

    /// <summary>
    /// 磁盘相关信息/单位GB
    /// </summary>
    public class HardDiskDto
    {
        /// <summary>
        /// 型号
        /// </summary>
        public string Model { set; get; }
        /// <summary>
        /// 大小
        /// </summary>
        public decimal Size { set; get; }
        /// <summary>
        /// 已使用大小
        /// </summary>
        public decimal UsedSize { set; get; }
        /// <summary>
        /// 剩余大小
        /// </summary>
        public decimal FreeSize { set; get; }
        /// <summary>
        /// 占用率
        /// </summary>
        public float UsedRate { set; get; }
    }

    /// <summary>
    /// One downloadable environment item; InstallPath may differ from ActualInstallPath, which
    /// records where files really went.
    /// </summary>
    public class EnvBaseConfig<T>
    {
        public T ObjectData { get; set; }
        /// <summary>
        /// 安装路径
        /// </summary>
        public string InstallPath { set; get; }
        /// <summary>
        /// 真实保存路径
        /// </summary>
        public string ActualInstallPath { set; get; }

        public string DownloadUrl { set; get; }
        public string Name { set; get; }
        public string UploadTime { set; get; }
        public string Version { set; get; }
        /// <summary>
        /// Set by whoever fills the record; nothing in this type computes it.
        /// </summary>
        public bool Available { set; get; }

    }

}
