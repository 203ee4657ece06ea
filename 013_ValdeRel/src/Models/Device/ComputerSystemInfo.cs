using System;
using System.Management;

namespace ValdeRel.Models.Device
{
    /// <summary>
    /// 设备信息
    /// </summary>
    public class ComputerSystemInfo : ComputerDto
    {
        /// <summary>
        /// cpu信息
        /// </summary>
        public object Win32_Processor { set; get; }
        /// <summary>
        /// 逻辑磁盘详情
        /// </summary>
        public object Win32_LogicalDisk { set; get; }
        /// <summary>
        /// 主板详情
        /// </summary>
        /// <value>The win32 base board.</value>
        public object Win32_BaseBoard { set; get; }

        /// <summary>
        /// 显卡
        /// </summary>
        public object Win32_VideoController { set; get; }
        /// <summary>
        /// 时间
        /// </summary>
        public string DateTime { set; get; }
    }

    /// <summary>
    /// CDU详细型号
    /// </summary>
    public class CPUDto
    {
        /// <summary>
        /// CPU名称
        /// </summary>
        public string Name { set; get; }
        /// <summary>
        /// CPU个数
        /// </summary>
        public int CpuCount { set; get; }
        /// <summary>
        /// CPU核数
        /// </summary>
        public int CpuCoreCount { set; get; }

        /// <summary>
        /// -1 is the default when no usage rate has been measured, so readers should treat negative
        /// values as unknown.
        /// </summary>
        public float UseRate { set; get; } = -1;
    }

    /// <summary>
    /// 显卡详情
    /// </summary>
    public class VidioControlDto
    {
        /// <summary>
        /// 显卡名称
        /// </summary>
        public string Name { set; get; }
        /// <summary>
        /// 显卡内存
        /// </summary>
        public double VideoMemoryGB { set; get; }
        /// <summary>
        /// 适配器数模
        /// </summary>
        public string AdapterDACType { set; get; }
        /// <summary>
        /// 显卡标题
        /// Intel(r) UHD Graphics
        /// NVIDIA Geforce RTX
        /// </summary>
        public string Caption { set; get; }
        /// <summary>
        /// 描述信息
        /// </summary>
        public string Description { set; get; }
    }


}
