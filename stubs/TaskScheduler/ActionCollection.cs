// Stand-in for the TaskScheduler package's ActionCollection: the children of Task/Actions in the task XML.
using System.Linq;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class ActionCollection
    {
        private readonly XDocument _document;

        internal ActionCollection(XDocument document)
        {
            _document = document;
        }

        private XElement Actions
        {
            get
            {
                var actions = _document.Root.Element(TaskStore.Ns + "Actions");
                if (actions == null)
                {
                    _document.Root.Add(actions = new XElement(TaskStore.Ns + "Actions", new XAttribute("Context", "Author")));
                }

                return actions;
            }
        }

        public int Count => Actions.Elements().Count();

        public void Add(ExecAction action)
        {
            Actions.Add(new XElement(action.Element));
        }

        public void RemoveAt(int index)
        {
            Actions.Elements().ElementAt(index).Remove();
        }

        public void Clear()
        {
            Actions.RemoveNodes();
        }
    }
}
