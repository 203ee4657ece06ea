// Stand-in for the TaskScheduler package's ExecAction: an Exec element (Command, Arguments) in the task XML.
using System;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class ExecAction : IDisposable
    {
        public ExecAction(string path, string arguments = null)
        {
            Element = new XElement(TaskStore.Ns + "Exec", new XElement(TaskStore.Ns + "Command", path));
            if (!string.IsNullOrEmpty(arguments))
            {
                Element.Add(new XElement(TaskStore.Ns + "Arguments", arguments));
            }
        }

        internal XElement Element { get; }

        public void Dispose()
        {
        }
    }
}
