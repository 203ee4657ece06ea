namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// 部署Copilot
    /// </summary>
    public class CopilotDeployDto
    {

        /// <summary>
        /// 存放的相对路径位置
        /// </summary>
        public string SaveName { set; get; }
    }
}
