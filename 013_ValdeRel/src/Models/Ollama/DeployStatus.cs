namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// Ollama部署状态
    /// </summary>
    public class DeployStatus
    {
        /// <summary>
        /// 相对模型名称
        /// </summary>
        public string Name { set; get; }
        /// <summary>
        /// Ollama全称模型
        /// </summary>
        private string _FullName;
        /// <summary>
        /// Ollama全称模型
        /// </summary>
        public string FullName
        {
            // Returns the value already normalized by the setter, never the raw input.
            get
            {
                return _FullName;
            }
            // Every assignment goes through GetModelFullName, so the stored name can differ from
            // the assigned one.
            set
            {
                var ss = ValdeRel.FuncLogic.OllamaSetupDeepSeek.GetModelFullName(value);
                _FullName = ss;
            }
        }
        /// <summary>
        /// 部署状态
        /// </summary>
        public OllamaStatusEnum Status { set; get; }

        /// <summary>
        /// Read-only enum name for display or JSON; it changes whenever Status changes.
        /// </summary>
        public string StatusName { get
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
        /// 是否是Ollama管理的模型
        /// </summary>
        public bool IsOllama { set; get; }

    }

}
