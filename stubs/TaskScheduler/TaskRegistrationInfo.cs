// Stand-in for the TaskScheduler package's TaskRegistrationInfo: Task/RegistrationInfo in the task XML.
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskRegistrationInfo
    {
        private readonly XDocument _document;

        internal TaskRegistrationInfo(XDocument document)
        {
            _document = document;
        }

        /// <summary>Task/RegistrationInfo, made as the task's first child (the task schema's order) when missing.</summary>
        private XElement Info
        {
            get
            {
                var info = _document.Root.Element(TaskStore.Ns + "RegistrationInfo");
                if (info == null)
                {
                    _document.Root.AddFirst(info = new XElement(TaskStore.Ns + "RegistrationInfo"));
                }

                return info;
            }
        }

        public string Description
        {
            get => (string)_document.Root.Element(TaskStore.Ns + "RegistrationInfo")?.Element(TaskStore.Ns + "Description");
            set => TaskStore.Child(Info, "Description").Value = value;
        }

        public string Author
        {
            get => (string)_document.Root.Element(TaskStore.Ns + "RegistrationInfo")?.Element(TaskStore.Ns + "Author");
            set => TaskStore.Child(Info, "Author").Value = value;
        }
    }
}
