using Microsoft.Win32.TaskScheduler;

namespace ValdeRel.Utils
{
    /// <summary>
    /// One scheduled task by folder and name, through the task scheduler; the folder is by default the one the
    /// service keeps the addins' scheduled tasks in.
    /// </summary>
    public class TaskScheduleUtil
    {
        public string TaskFolder { get; set; } = "\\Evritra\\Vantage\\Schedule";

        public string TaskName { get; set; }

        public System.Threading.Tasks.Task DeleteTaskAsync()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                using (var service = new TaskService())
                {
                    service.GetFolder(TaskFolder)?.DeleteTask(TaskName, false);
                }
            });
        }
    }
}
