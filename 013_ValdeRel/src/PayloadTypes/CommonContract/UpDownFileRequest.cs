/*
 * Request and response shapes for file transfer calls. UpDownFileRequest derives from
 * Serialization<UpDownFileRequest> and maps each property to an all-lowercase JSON key through
 * JsonProperty. Every property starts as string.Empty, so a field never set serializes as an empty
 * string rather than null. UpFileResponse follows the same pattern for the returned file URL,
 * local path and extension.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ValdeRel.PayloadTypes.CommonContract
{
    /// <summary>
    /// 上传文件请求类
    /// </summary>
    public class UpDownFileRequest : Serialization<UpDownFileRequest>
    {
        /// <summary>
        /// 终端设备唯一标识，MAC地址
        /// </summary>
        [JsonProperty("uuid")]
        public string Uuid { get; set; } = string.Empty;

        /// <summary>
        /// 环境名称
        /// </summary>
        [JsonProperty("envname")]
        public string EnvName { get; set; } = string.Empty;

        /// <summary>
        /// 当前请求的token，登录成功后返回。
        /// </summary>
        [JsonProperty("requesttoken")]
        public string RequestToken { get; set; } = string.Empty;

        /// <summary>
        /// 下载链接 HTTP URL
        /// </summary>
        [JsonProperty("downfileurl")]
        public string DownFileUrl { get; set; } = string.Empty;


        /// <summary>
        /// 过滤值
        /// </summary>
        [JsonProperty("filter")]
        public string Filter { get; set; } = string.Empty;

        /// <summary>
        /// 用户账号ID
        /// </summary>
        [JsonProperty("dravavel")]
        public string DravaVel { get; set; } = string.Empty;

        /// <summary>
        /// 发送请求的时间yyyyMMddHHmmss
        /// </summary>
        [JsonProperty("sendtime")]
        public string SendTime { get; set; } = string.Empty;

        /// <summary>
        /// 会话ID
        /// </summary>
        [JsonProperty("sessionid")]
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// 上传文件的本地路径
        /// </summary>
        [JsonProperty("uploadfilepath")]
        public string UploadFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 最终上传后保存的文件名,files会自动添加
        /// </summary>
        [JsonProperty("savename")]
        public string SaveName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each field starts as string.Empty; with default Newtonsoft.Json settings a key absent from
    /// the JSON leaves that empty value, while an explicit null overwrites it. The JsonProperty
    /// strings, such as "fileextention", are the wire keys as written, so renaming a C# property
    /// keeps the mapping but editing one of those strings changes it.
    /// </summary>
    public class UpFileResponse
    {
        /// <summary>
        /// 文件下载完整地址。
        /// </summary>
        [JsonProperty("uploadfileurl")]
        public string UploadFileUrl { get; set; } = string.Empty;

        /// <summary>
        /// 下载到本地的文件路径。
        /// </summary>
        [JsonProperty("localfilepath")]
        public string LocalFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 下载到本地的文件扩展名。
        /// </summary>
        [JsonProperty("fileextention")]
        public string FileExtention { get; set; } = string.Empty;

    }
}
