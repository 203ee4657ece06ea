// Stand-in for the Windows task service's store (no task service here): each registered task is its task XML in a
// folder (TASK_STORE, default <temp>/Evritra/tasks), at the task's path ("Evritra\Vantage\Schedule\Name" is
// <store>/Evritra/Vantage/Schedule/Name.xml). schtasks and the Task Scheduler stand-ins read and write it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TaskScheduler.Store
{
    public static class TaskStore
    {
        public static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public static string Folder
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TASK_STORE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "tasks") : path;
            }
        }

        public static string FileOf(string taskPath)
        {
            var parts = taskPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(new[] { Folder }.Concat(parts).ToArray()) + ".xml";
        }

        public static string FolderOf(string folderPath)
        {
            var parts = folderPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(new[] { Folder }.Concat(parts).ToArray());
        }

        public static XDocument Load(string taskPath)
        {
            var file = FileOf(taskPath);
            return File.Exists(file) ? XDocument.Load(file) : null;
        }

        public static void Save(string taskPath, XDocument task)
        {
            var file = FileOf(taskPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            task.Save(file);
        }

        public static bool Delete(string taskPath)
        {
            var file = FileOf(taskPath);
            if (!File.Exists(file))
            {
                return false;
            }

            File.Delete(file);
            return true;
        }

        /// <summary>The element at <paramref name="path"/> under <paramref name="parent"/> (made when missing).</summary>
        public static XElement Child(XElement parent, params string[] path)
        {
            foreach (var name in path)
            {
                var child = parent.Element(Ns + name);
                if (child == null)
                {
                    parent.Add(child = new XElement(Ns + name));
                }

                parent = child;
            }

            return parent;
        }

        /// <summary>The element under Task/Settings (made when missing on a set).</summary>
        public static XElement Setting(XDocument task, string name, bool create)
        {
            var settings = task.Root.Element(Ns + "Settings");
            if (settings == null && create)
            {
                task.Root.Add(settings = new XElement(Ns + "Settings"));
            }

            var element = settings?.Element(Ns + name);
            if (element == null && create)
            {
                settings.Add(element = new XElement(Ns + name));
            }

            return element;
        }
    }
}
