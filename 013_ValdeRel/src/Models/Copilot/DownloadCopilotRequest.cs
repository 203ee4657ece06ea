using static System.Net.Mime.MediaTypeNames;

namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// 安装参数
    /// </summary>
    public class DownloadCopilotRequest
    {
        /// <summary>
        /// 保存相对地址
        /// </summary>
        public string SaveName { set; get; }

    }
}
