using ValdeRel.Models.Ollama;

namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// 下载返回的结果
    /// </summary>
    public class DSConfig
    {
        /// <summary>
        /// Ollama模型基础版本
        /// </summary>
        public string Ollama { set; get; }

        /// <summary>
        /// 模型压缩文件大小
        /// </summary>
        public long Size { set; get; }
        /// <summary>
        /// 百应返回检验码
        /// </summary>
        public string Md5 { set; get; }

    }
    /// <summary>
    /// Publish check result; Data is created in the constructor, so it is not null right after
    /// construction.
    /// </summary>
    internal class DSPubResult
    {
        public DSPubResult() {
            Data = new DSPubData();
        }
        /// <summary>
        /// Code码
        /// </summary>
        public int Code { set; get; } 

        /// <summary>
        /// Defaults to false until a response sets it.
        /// </summary>
        public bool Success { set; get; } = false;
        /// <summary>
        /// 返回数据
        /// </summary>
        public DSPubData Data { set; get; }
    }

    /// <summary>
    /// 检查DC设备数据
    /// </summary>
    internal class DSPubData
    {
        /// <summary>
        /// 是否是DC产品设备
        /// </summary>
        public string DcModel { set; get; }
        /// <summary>
        /// 发送限制控制
        /// Y全量额量数据上传
        /// N只上传非压缩版本模型基本信息
        /// </summary>
        public bool Allow { set; get; }
    }
}
