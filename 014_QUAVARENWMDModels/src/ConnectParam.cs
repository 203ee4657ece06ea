using System;

namespace QUAVAREN.WMD.Models
{
    /// <summary>
    /// Everything needed to start a connection to one network on one interface.
    /// </summary>
    public class ConnectParam
    {
        public Guid InterfaceId { get; set; }
        public string Ssid { get; set; }
        public string BssId { get; set; }
        /// <summary>
        /// Uses the same values as BssNetworkInfo.BssType: 1 is infrastructure and 2 is ad hoc.
        /// </summary>
        public int BssType { get; set; }
        public string UserName { get; set; }
        public string Uky { get; set; }

        /// <summary>
        /// The authentication algorithm used to connect to the current network. 
        /// </summary>
        public UInt32 Dot11AuthAlgorithm { get; set; }

        /// <summary>
        /// The cipher used to connect to the current network. 
        /// </summary>
        public UInt32 Dot11CipherAlgorithm { get; set; }

        /// <summary>
        /// 当前网络使用的链接的是否是证书。
        /// </summary>
        public bool IsUserCert { get; set; }
    }
}
