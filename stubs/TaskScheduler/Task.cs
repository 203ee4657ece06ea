// Stand-in for the TaskScheduler package's registered Task, over its XML in the task store.
using System;
using System.IO;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class Task : IDisposable
    {
        private readonly string _path;
        private readonly XDocument _document;

        internal Task(string path, XDocument document)
        {
            _path = path;
            _document = document;
            Definition = new TaskDefinition(document);
        }

        public string Name => _path.Substring(_path.LastIndexOfAny(new[] { '\\', '/' }) + 1);

        public TaskDefinition Definition { get; }

        /// <summary>Set at once, as the task service does.</summary>
        public bool Enabled
        {
            get => (string)TaskStore.Setting(_document, "Enabled", false) != "false";
            set
            {
                TaskStore.Setting(_document, "Enabled", true).Value = value ? "true" : "false";
                TaskStore.Save(_path, _document);
            }
        }

        /// <summary>Nothing runs the tasks here: the task service's "never ran" time.</summary>
        public DateTime LastRunTime => new DateTime(1999, 11, 30);

        public void RegisterChanges()
        {
            Definition.Apply();
            TaskStore.Save(_path, _document);
        }

        public void Dispose()
        {
        }
    }
}
