namespace ValdeRel.Models
{
    /// <summary>
    /// 程序进程实体类
    /// </summary>
    public class ProcessDto
    {
        /// <summary>
        /// 进程启用路径
        /// </summary>
        public string FilePath { set; get; }
        /// <summary>
        /// 是否使用管理员
        /// </summary>
        public bool IsAdmin { set; get; }

        /// <summary>
        /// 是否必须等程序停止以后才关闭
        /// </summary>
        public bool MastRunning { set; get; } = true;
        /// <summary>
        /// 传入的参数
        /// </summary>
        public string Args { set; get; }

        /// <summary>
        /// 只发送命令不等待返回
        /// </summary>
        public bool OnlySendCommand { set; get; }
    }
}
