using System;
using System.Collections.Generic;

namespace QUAVAREN.WMD.Models
{
    /// <summary>
    /// One scanned access point (BSS) with its link, channel and score details.
    /// </summary>
    public class BssNetworkInfo
    {
        public Guid InterfaceId { get; set; }
        /// <summary>
        /// 无线网络身份  
        /// </summary>
        public string Ssid { get; set; }
        /// <summary>
        /// Configured WLAN profile name. 
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// 是否已连接 
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Specifies whether there is a WLAN profile. 
        /// </summary>
        public bool IsHasProfile { get; set; }

        /// <summary>
        /// 友好名字 
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Each BSS has its own BssId, so several entries can share one Ssid.
        /// </summary>
        public string BssId { get; set; }

        /// <summary>
        /// 频段 
        /// </summary>
        public float Band { get; set; }

        /// <summary>
        /// 信道 
        /// </summary>
        public int ChannelId { get; set; }

        /// <summary>
        /// 是否高于5G
        /// </summary>
        public bool IsAbove { get; set; }

        /// <summary>
        /// 连接质量为 链接ap 和无线网卡通信质量 
        /// </summary>
        public int LinkQuality { get; set; }

        /// <summary>
        /// 信号强度 
        /// IEEE 802.11 无线网络 ssid 的信号强度 一般用于判断信号强度的粗略 
        /// 精度。 
        /// </summary>
        public int SignalStrength { get; set; }

        /// <summary>
        /// 无线网络协议标准。 
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// 信道带宽 单位 MHz 
        /// </summary>
        public int Bandwidth { get; set; }

        /// <summary>
        /// 信道繁忙程度 
        /// </summary>
        public float Utilization { get; set; }

        /// <summary>
        /// 信道噪点值 
        /// </summary>
        public int Noise { get; set; }

        /// <summary>
        /// 无线路由信号评分 
        /// </summary>
        public int Score { get; set; }

        /// <summary>
        /// Wifi评分计算结果纪录 
        /// </summary>
        public APCalculatorResult CalulateResult { get; set; }
        /// <summary>
        /// Channels covered when the bandwidth spans more than one primary channel.
        /// </summary>
        public List<int> SubChannels { get; set; }

        /// <summary>
        /// The authentication algorithm used to connect to the current network. 
        /// </summary>
        public UInt32 Dot11AuthAlgorithm { get; set; }

        /// <summary>
        /// The cipher used to connect to the current network. 
        /// </summary>
        public UInt32 Dot11CipherAlgorithm { get; set; }
        /// <summary>
        /// True when connecting uses a user certificate instead of a key.
        /// </summary>
        public bool IsUserCert { get; set; }

        /// <summary>
        /// A public field rather than a property, so binders that only read properties skip it.
        /// </summary>
        public int BssType;//1代表基础设施 2代表自组织
    }
}
