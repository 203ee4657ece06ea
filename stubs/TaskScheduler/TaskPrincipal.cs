// Stand-in for the TaskScheduler package's TaskPrincipal: Task/Principals/Principal in the task XML.
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskPrincipal
    {
        private readonly XDocument _document;

        internal TaskPrincipal(XDocument document)
        {
            _document = document;
        }

        public string UserId
        {
            get => (string)_document.Root.Element(TaskStore.Ns + "Principals")?.Element(TaskStore.Ns + "Principal")?.Element(TaskStore.Ns + "UserId");
            set => TaskStore.Child(_document.Root, "Principals", "Principal", "UserId").Value = value;
        }
    }
}
