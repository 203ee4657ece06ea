using System.Linq;
using Microsoft.Win32.TaskScheduler;
using TaskScheduler;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>The addin's scheduled tasks as the task service holds them.</summary>
    public interface ITool_ScheduleWrapper
    {
        bool IsExists(string taskName, string taskPath);

        TaskWrapper GetAutoUpdateTask();

        IRegisteredTask GetAutoUpdateTaskSchedule();
    }

    public class Tool_ScheduleWrapper : ITool_ScheduleWrapper
    {
        public bool IsExists(string taskName, string taskPath)
        {
            using (var service = new TaskService())
            {
                return service.GetTask(taskPath + "\\" + taskName) != null;
            }
        }

        /// <summary>The weekly automatic-update task, or null when it is not registered.</summary>
        public TaskWrapper GetAutoUpdateTask()
        {
            using (var service = new TaskService())
            using (var task = service.GetTask(ScheduleUpdateBaseAgent.ScheduleTaskFullPath))
            {
                return task == null ? null : new TaskWrapper
                {
                    Name = task.Name, Trigger = task.Definition.Triggers.FirstOrDefault(), NextRunTime = task.NextRunTime,
                    Enabled = task.Enabled
                };
            }
        }

        public IRegisteredTask GetAutoUpdateTaskSchedule()
        {
            try
            {
                var tasks = new TaskSchedulerClass().GetFolder(ScheduleUpdateBaseAgent.ScheduleTaskPath).GetTasks(0);
                return Enumerable.Range(1, tasks.Count).Select(i => tasks[i])
                    .FirstOrDefault(task => task.Name == ScheduleUpdateBaseAgent.ScheduleWeeklyTaskName);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return null;
            }
        }
    }
}
