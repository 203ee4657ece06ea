/*
 * Maps a JSON reply whose data object holds an "officeai-pc" entry; Version and DownloadUrl lift
 * that entry's version and src for callers.
 */
using Newtonsoft.Json;


namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// 返回值
    /// </summary>
    public class CopilotUrlConfig
    {
        [JsonProperty("code")]
        public int Code { set; get; }
        [JsonProperty("data")]
        public BYWholeData Data { get; set; }
        /// <summary>
        /// The null-conditional chain yields null when Data or the entry is missing instead of
        /// throwing; JsonIgnore keeps it out of serialized output.
        /// </summary>
        [JsonIgnore]
        public string Version => Data?.CopilotUrl?.Version;
        [JsonIgnore]
        public string DownloadUrl => Data?.CopilotUrl?.URL;
    }

    public class BYWholeData
    {
        [JsonProperty("officeai-pc")]
        public OfficeAIUrlInfo CopilotUrl {  set; get; }
    }

    public class OfficeAIUrlInfo
    {
        /// <summary>
        /// 版本
        /// </summary>
        [JsonProperty("version")]
        public string Version { set; get; }
        /// <summary>
        /// 下载地址
        /// </summary>
        [JsonProperty("src")]
        public string URL { set; get; }
    }
}
