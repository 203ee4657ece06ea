using System;

namespace QUAVAREN.WMD.Models
{
    /// <summary>
    /// A program record with its category and whether the user selected it.
    /// </summary>
    public class DBProcessInfo
    {
        public string ProName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Holds an InfoType value stored as an int, so NORMAL is 0 and GAME is 1.
        /// </summary>
        public int Type { get; set; }
        public bool IsChecked { get; set; }

        /// <summary>
        /// 程序分类
        /// 0是默认
        ///1是游戏程序
        /// </summary>
        public enum InfoType
        {
            /// <summary>
            /// 正常
            /// </summary>
            NORMAL,
            
            /// <summary>
            /// 游戏
            /// </summary>
            GAME,
            
            /// <summary>
            /// 图表流程
            /// </summary>
            CHART,
            
            /// <summary>
            /// 视频播放 
            /// </summary>
            VIDEO,
            
            /// <summary>
            /// 浏览器进程
            /// </summary>
            BROWSER,
            
            /// <summary>
            /// 下载程序
            /// </summary>
            DOWNLOAD
        }
    }
}
