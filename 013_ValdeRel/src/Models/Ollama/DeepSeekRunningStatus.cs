/*
 * Mutable record for one running launch, holding the live Process and Thread objects beside plain
 * copies such as PID and the command used; StopFlag is a plain property with no locking around it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ValdeRel.Models.Ollama
{
    /// <summary>
    /// 运行时实体类
    /// </summary>
    public class DeepSeekRunningStatus
    {
        public string Name { set; get; }
        public string FullName { set; get; }
        public DateTime BeginTime { set; get; }
        public Process Process { set; get; }
        public int PID { set; get; }
        public string CommandArg { set; get; }
        public string CommandFileName { set; get; }
        public string MainWindowTitle { set; get; }
        public Thread CurrentThread { set; get; }
        public bool StopFlag { set; get; }
    }
}
