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
            set
            {
                // The principal the actions run as (Actions Context="Author").
                var principal = TaskStore.Child(_document.Root, "Principals", "Principal");
                principal.SetAttributeValue("id", "Author");
                TaskStore.Child(principal, "UserId").Value = value;
            }
        }
    }
}
