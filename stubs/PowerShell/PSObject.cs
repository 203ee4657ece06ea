// Stand-in for System.Management.Automation.PSObject: an object with named properties.
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class PSObject
    {
        public List<PSPropertyInfo> Properties { get; } = new List<PSPropertyInfo>();
    }
}
