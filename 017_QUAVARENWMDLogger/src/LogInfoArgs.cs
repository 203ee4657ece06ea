using System;

namespace QUAVAREN.WMD.Logger
{
    /// <summary>
    /// 日志事件参数
    /// </summary>
    public class LogInfoArgs : EventArgs
    {
        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 级别
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Level follows the numbers Log2SE sends: 2 for info, 3 for error.
        /// </summary>
        public LogInfoArgs(int level, string message)
        {
            Level = level;
            Message = message;
        }
    };
}
