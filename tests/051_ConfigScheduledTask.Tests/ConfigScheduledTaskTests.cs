using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using Xunit;
using Tasks = ConfigScheduledTask;

namespace ConfigScheduledTask.Tests
{
    /// <summary>
    /// The verbs the system-update addin forwards to ConfigScheduledTask.Execute, against the task store that schtasks and
    /// the Task Scheduler stand in for (schtasks.exe found on PATH beside the tests, as in System32).
    /// </summary>
    public class ConfigScheduledTaskTests : IDisposable
    {
        private const string Folder = @"\Evritra\Vantage\Schedule";
        private const string Weekly = @"Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_WeeklyTask";

        static ConfigScheduledTaskTests()
        {
            var here = Path.GetDirectoryName(typeof(ConfigScheduledTaskTests).Assembly.Location);
            Environment.SetEnvironmentVariable("PATH", here + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            if (Directory.Exists(Environment.GetEnvironmentVariable("TASK_STORE")))
            {
                Directory.Delete(Environment.GetEnvironmentVariable("TASK_STORE"), true);
            }
        }

        private static Task Get(string path) => new TaskService().GetTask(path);

        [Fact]
        public void WeeklyTaskIsCreatedWithItsConditionsAndDisabledAndEnabled()
        {
            Tasks.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", "2026-12-18T10:00:00", "Friday", "true" });

            Assert.True(Tasks.Tool_Schedule.IsExists("EvritraSystemUpdateAddin_WeeklyTask", Folder));
            var task = Get(Weekly);
            Assert.True(task.Enabled);
            Assert.True(task.Definition.Settings.RunOnlyIfNetworkAvailable && task.Definition.Settings.StartWhenAvailable);

            Tasks.ConfigScheduledTask.Execute(new[] { "DISABLE" });
            Assert.False(Get(Weekly).Enabled);

            Tasks.ConfigScheduledTask.Execute(new[] { "ENABLE" });
            Assert.True(Get(Weekly).Enabled);
        }

        [Fact]
        public void RunOnceTaskIsCreatedAndDisabled()
        {
            Tasks.ConfigScheduledTask.Execute(new[] { "CREATEONCE" });
            Assert.True(Tasks.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan(Tasks.ConfigScheduledTask.RUN_ONCE_SCHEDULER_PATH));

            Tasks.ConfigScheduledTask.Execute(new[] { "DISABLERUNONCE" });
            Assert.False(Get(Tasks.ConfigScheduledTask.RUN_ONCE_SCHEDULER_PATH).Enabled);
        }

        [Fact]
        public void VerbsOnMissingTasksChangeNothing()
        {
            Tasks.ConfigScheduledTask.Execute(new[] { "ENABLE" });
            Tasks.ConfigScheduledTask.Execute(new[] { "ENABLERUNONCE" });

            Assert.False(Tasks.Tool_Schedule.IsExists("EvritraSystemUpdateAddin_WeeklyTask", Folder));
            Assert.False(Tasks.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan(Tasks.ConfigScheduledTask.RUN_ONCE_SCHEDULER_PATH));
        }
    }
}
