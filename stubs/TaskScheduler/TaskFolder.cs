// Stand-in for the TaskScheduler package's TaskFolder: a folder of the task store, its tasks the XML files in it.
using System;
using System.IO;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskFolder : IDisposable
    {
        internal TaskFolder(string path)
        {
            Path = path;
        }

        /// <summary>The folder's path, as "\Evritra\Vantage\Schedule" ("\" for the root).</summary>
        public string Path { get; }

        private string TaskPath(string name) => Path.TrimEnd('\\') + "\\" + name;

        /// <summary>Makes the sub folder (and those above it); throws when it exists and <paramref name="exceptionOnExists"/>.</summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm = null, bool exceptionOnExists = true)
        {
            var path = TaskPath(subFolderName.Trim('\\'));
            var folder = TaskStore.FolderOf(path);
            if (Directory.Exists(folder) && exceptionOnExists)
            {
                throw new IOException($"Cannot create a file when that file already exists: {path}");
            }

            Directory.CreateDirectory(folder);
            return new TaskFolder(path);
        }

        /// <summary>Writes the definition as the task <paramref name="path"/> of this folder (made or replaced).</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            definition.Apply();
            TaskStore.Save(TaskPath(path), definition._document);
            return new TaskService().GetTask(TaskPath(path));
        }

        /// <summary>Throws for a task the folder lacks when <paramref name="exceptionOnNotExists"/>, as the task service does.</summary>
        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            if (!TaskStore.Delete(TaskPath(name)) && exceptionOnNotExists)
            {
                throw new FileNotFoundException($"The system cannot find the file specified: {TaskPath(name)}");
            }
        }

        /// <summary>The store keeps no ACL (nothing reads one back): the folder has the store folder's rights.</summary>
        public void SetSecurityDescriptorSddlForm(string sddlForm)
        {
        }

        public void Dispose()
        {
        }
    }
}
