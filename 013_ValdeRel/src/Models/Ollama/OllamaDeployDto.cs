using static System.Net.Mime.MediaTypeNames;

namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// 部署Ollama模型
    /// </summary>
    public class OllamaDeployDto
    {

        /// <summary>
        /// 模型存放的相对路径位置
        /// </summary>
        public string SaveName { set; get; }
    }
}
