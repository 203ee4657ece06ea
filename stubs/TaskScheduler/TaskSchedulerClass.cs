// Stand-in for the Task Scheduler COM types (the interop namespace TaskScheduler) that list a folder's tasks, over
// the task store.
using System;
using System.IO;
using System.Linq;
using TaskScheduler.Store;

namespace TaskScheduler
{
    public interface IRegisteredTask
    {
        string Name { get; }

        DateTime LastRunTime { get; }

        DateTime NextRunTime { get; }
    }

    public interface IRegisteredTaskCollection
    {
        int Count { get; }

        /// <summary>One-based, as the COM collection.</summary>
        IRegisteredTask this[object index] { get; }
    }

    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);
    }

    public class TaskSchedulerClass
    {
        public void Connect(object serverName, object user, object domain, object password)
        {
        }

        /// <summary>Throws for a folder that does not exist, as the service does.</summary>
        public ITaskFolder GetFolder(string path)
        {
            var folder = TaskStore.FolderOf(path);
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(path);
            }

            return new Folder(folder, path);
        }

        private class Folder : ITaskFolder, IRegisteredTaskCollection
        {
            private readonly string[] _names;
            private readonly string _path;

            public Folder(string folder, string path)
            {
                _path = path;
                _names = Directory.GetFiles(folder, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray();
            }

            public IRegisteredTaskCollection GetTasks(int flags) => this;

            public int Count => _names.Length;

            public IRegisteredTask this[object index] => new Registered { Name = _names[(int)index - 1], Path = _path + "\\" + _names[(int)index - 1] };
        }

        private class Registered : IRegisteredTask
        {
            public string Name { get; set; }

            public string Path { get; set; }

            public DateTime LastRunTime => new Microsoft.Win32.TaskScheduler.TaskService().GetTask(Path)?.LastRunTime ?? DateTime.MinValue;

            public DateTime NextRunTime => new Microsoft.Win32.TaskScheduler.TaskService().GetTask(Path)?.NextRunTime ?? DateTime.MinValue;
        }
    }
}
