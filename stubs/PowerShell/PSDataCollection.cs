// Stand-in for System.Management.Automation.PSDataCollection<T>: the records written to one stream, in order.
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSDataCollection<T> : Collection<T>
    {
    }
}
