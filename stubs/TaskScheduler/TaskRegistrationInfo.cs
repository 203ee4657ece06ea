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

        public string Description
        {
            get => (string)_document.Root.Element(TaskStore.Ns + "RegistrationInfo")?.Element(TaskStore.Ns + "Description");
            set => TaskStore.Child(_document.Root, "RegistrationInfo", "Description").Value = value;
        }

        public string Author
        {
            get => (string)_document.Root.Element(TaskStore.Ns + "RegistrationInfo")?.Element(TaskStore.Ns + "Author");
            set => TaskStore.Child(_document.Root, "RegistrationInfo", "Author").Value = value;
        }
    }
}
