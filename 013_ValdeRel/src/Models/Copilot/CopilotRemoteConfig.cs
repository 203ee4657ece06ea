using Newtonsoft.Json;
using System;

namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// 远程返回结果
    /// </summary>
    public class CopilotRemoteConfig
    {
        /// <summary>
        /// Copilot下载地址
        /// </summary>
        [JsonProperty("url")]
        public string DownloadUrl { set; get; }
        /// <summary>
        /// Copilot文件大小
        /// </summary>
        [JsonProperty("size")]
        public long Size { set; get; }
        /// <summary>
        /// Copilot模型版本
        /// </summary>
        [JsonProperty("version")]
        public string Version { set; get; }
        /// <summary>
        /// 百应返回检验码
        /// </summary>
        [JsonProperty("md5")]
        public string MD5 { set; get; }
    }
}
