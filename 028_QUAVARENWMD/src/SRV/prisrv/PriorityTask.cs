/*
 * A unit of work for PriorityTaskScheduler. It holds an action that receives the task itself, a
 * list of PriorityCommand, a status, an error, a free-form result, and a completion source the
 * scheduler resolves. Each instance gets a new GUID string as its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QUAVAREN.WMD.SRV.prisrv
{
    public class PriorityTask
    {
        public string Id { get; }
        public Action<PriorityTask> TaskAction { get; }
        public List<PriorityCommand> Commands { get; set; }
        private HashSet<string> pnames = new HashSet<string>();
        public TaskStatus Status { get; internal set; }
        public Exception Error { get; internal set; }
        public TaskCompletionSource<bool> CompletionSource { get; } // 用于通知任务完成

        public object Result { get; set; }

        public PriorityTask(Action<PriorityTask> taskAction)
        {
            Id = Guid.NewGuid().ToString();
            TaskAction = taskAction;
            Status = TaskStatus.Pending;
            this.Commands = new List<PriorityCommand>();
            CompletionSource = new TaskCompletionSource<bool>();
        }
        /// <summary>
        /// A null command is ignored. Commands with a ProcessInfo are kept once per process name:
        /// the first one wins and later ones with the same name are dropped. Commands without a
        /// ProcessInfo are always appended.
        /// </summary>
        public void AddCommand(PriorityCommand command)
        {
            if (command == null)
            {
                return;
            }
            if (command.ProcessInfo != null)
            {
                if (!pnames.Contains(command.ProcessInfo.ProcessName))
                {
                    this.Commands.Add(command);
                    pnames.Add(command.ProcessInfo.ProcessName);
                }
            }
            else
            {
                this.Commands.Add(command);
            }
        }
        public void ClearCommands()
        {
            this.Commands.Clear();
        }
        public void RemoveCommand(PriorityCommand command)
        {
            this.Commands.Remove(command);
        }
    }

    /// <summary>
    /// Inside this namespace this enum takes precedence over System.Threading.Tasks.TaskStatus, so
    /// unqualified TaskStatus in these files refers to it.
    /// </summary>
    public enum TaskStatus
    {
        Pending,    // 等待
        Running,    // 执行中
        Completed,  // 完成
        Faulted     // 出错
    }
}
