// Stand-in for the TaskScheduler package's TaskService (it cannot reach a task service here): tasks from the task store.
using System;
using System.IO;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder => new TaskFolder("\\");

        /// <summary>The folder at this path, or null when the store has none.</summary>
        public TaskFolder GetFolder(string folderName)
        {
            return Directory.Exists(TaskStore.FolderOf(folderName)) ? new TaskFolder(folderName) : null;
        }

        /// <summary>An empty definition, registered through <see cref="TaskFolder.RegisterTaskDefinition"/>.</summary>
        public TaskDefinition NewTask()
        {
            return new TaskDefinition(new XDocument(new XElement(TaskStore.Ns + "Task", new XAttribute("version", "1.2"))));
        }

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
