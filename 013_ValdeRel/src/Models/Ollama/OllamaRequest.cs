using static System.Net.Mime.MediaTypeNames;

namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// 安装Ollama参数
    /// </summary>
    public class OllamaRequest
    {
        /// <summary>
        /// 保存相对地址
        /// </summary>
        public string SaveName { set; get; }
        /// <summary>
        /// 上传ModelName 
        /// </summary>
        public string ModelName { set; get; }
        /// <summary>
        /// 是否上传Report报表
        /// </summary>
        public bool LoadReport { set; get; }

    }
    /// <summary>
    /// Adds a flag for whether to launch straight away without prompting.
    /// </summary>
    public class OllamaRequestEx : OllamaRequest
    {
        /// <summary>
        /// 是否直接启动或不提示
        /// </summary>
        public bool IsOpenDeepSeek { set; get; }
    }
}
