using System;

namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// 模型数据传输对象
    /// </summary>
    public class OllamaModeInfo
    {
        /// <summary>
        /// 相对模型名称
        /// </summary>
        public string Name { set; get; }
        /// <summary>
        /// Ollama全称模型
        /// </summary>
        public string FullName { set; get; }
        /// <summary>
        /// 模型创建时间
        /// </summary>
        public DateTime? CreateTime { set; get; }
        /// <summary>
        /// 部署状态
        /// </summary>
        public OllamaStatusEnum Status { set; get; }

        /// <summary>
        /// Computed from Status; it has no setter, so a deserializer leaves it as computed.
        /// </summary>
        public string StatusName
        {
            get
            {
                return Status.ToString();
            }
        }
        /// <summary>
        /// 进度或处理结果百分比
        /// </summary>
        public int Percentage { set; get; } = 0;

        /// <summary>
        /// 处理开始时间(安装时开始)
        /// </summary>
        public DateTime? BeginTime { set; get; }
        /// <summary>
        /// 经理结束时间
        /// </summary>
        public DateTime? EndTime { set; get; }
        /// <summary>
        /// 安装过程相关处理信息，由Ollam安装返回
        /// 2025.03.05本地管理， 换成DeployStatus
        /// 以前给云控传特定数据
        /// </summary>
        public object Report { set; get; }
        /// <summary>
        /// 服务器报告，只在百应服务器持久化
        /// </summary>
        public object ServerReport { get; set; }

        /// <summary>
        /// 是否是Ollama管理的模型
        /// </summary>
        public bool IsOllama { set; get; }

    }

}
