// Stand-in for the TaskScheduler package's TaskService (it cannot reach a task service here): tasks from the task store.
using System;
using System.IO;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        /// <summary>The registered task at this path, or null.</summary>
        public Task GetTask(string taskPath)
        {
            var document = TaskStore.Load(taskPath);
            return document == null ? null : new Task(taskPath, document);
        }

        public void Dispose()
        {
        }
    }
}
