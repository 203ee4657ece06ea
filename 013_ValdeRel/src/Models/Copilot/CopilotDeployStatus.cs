using static ValdeRel.FuncLogic.OllamaSetupDeepSeek;

namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// Copilot部署状态
    /// </summary>
    public class CopilotDeployStatus
    {
        /// <summary>
        /// 相对模型名称
        /// </summary>
        public string Name { set; get; }
        /// <summary>
        /// 全称
        /// </summary>
        private string _FullName;
        /// <summary>
        /// 全称
        /// </summary>
        public string FullName
        {
            // Unlike DeployStatus, the name is stored as assigned with no normalization.
            get
            {
                return _FullName;
            }
            set
            {
                _FullName = value;
            }
        }
        /// <summary>
        /// 部署状态
        /// </summary>
        public EnumCopilotStatus Status { set; get; }

        /// <summary>
        /// Read-only enum name computed from Status.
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
        /// 状态发送消息
        /// </summary>
        public string Message { set; get; }
        /// <summary>
        /// 是否是Copilot管理的
        /// </summary>
        public bool IsCopilot { set; get; }

    }

}
