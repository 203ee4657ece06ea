using System;
using System.Diagnostics;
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

        /// <summary>
        /// Registers the task from its template through schtasks, as the verb does once the template's signature verifies
        /// (the templates here are unsigned, so the check refuses them).
        /// </summary>
        private static void CreateFromTemplate(string path, string template)
        {
            var here = Path.GetDirectoryName(typeof(ConfigScheduledTaskTests).Assembly.Location);
            var arguments = $"/Create /TN \"{path}\" /XML \"{Path.Combine(here, "ConfigScheduleTemplate", template)}\" /F";
            using (var schtasks = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false }))
            {
                schtasks.WaitForExit();
            }
        }

        [Fact]
        public void WeeklyTaskIsNotMadeFromAnUntrustedTemplateAndTakesItsConditionsAndIsDisabledAndEnabled()
        {
            Tasks.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", "2026-12-18T10:00:00", "Friday", "true" });
            Assert.False(Tasks.Tool_Schedule.IsExists("EvritraSystemUpdateAddin_WeeklyTask", Folder));

            CreateFromTemplate(Weekly, "TVSUUpdateTask_Weekly.xml");
            Tasks.ConfigScheduledTask.UpdateScheduleTaskConditions(Weekly);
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
        public void RunOnceTaskIsNotMadeFromAnUntrustedTemplateAndIsDisabled()
        {
            Tasks.ConfigScheduledTask.Execute(new[] { "CREATEONCE" });
            Assert.False(Tasks.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan(Tasks.ConfigScheduledTask.RUN_ONCE_SCHEDULER_PATH));

            CreateFromTemplate(Tasks.ConfigScheduledTask.RUN_ONCE_SCHEDULER_PATH, "TVSUUpdateTask_Once.xml");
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
