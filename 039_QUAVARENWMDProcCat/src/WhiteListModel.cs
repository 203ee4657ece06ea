using System.Data.SQLite;

namespace QUAVAREN.WMD.ProcCat
{
    /// <summary>
    /// 白名单记录数据模型
    /// </summary>
    public class WhiteListModel
    {
        /// <summary>
        /// 应用的UI展示的名字称
        /// </summary>
        public string AppTitle { get; set; }

        /// <summary>
        /// 进程名
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// 进程类型
        /// </summary>
        public int Class { get; set; }

        /// <summary>
        /// Starts with empty strings, so a default-built model never carries null text.
        /// </summary>
        public WhiteListModel()
        {
            AppTitle = string.Empty;
            ProcessName = string.Empty;
            Class = 0;
        }

        /// <summary>
        /// 初始化白名单模型
        /// </summary>
        /// <param name="appTitle">主窗口标题</param>
        /// <param name="processName">进程名</param>
        /// <param name="classType">进程类型</param>
        public WhiteListModel(string appTitle, string processName, int classType)
        {
            AppTitle = appTitle;
            ProcessName = processName;
            Class = classType;
        }
    }
}
