// Stand-in for WMI (System.Management): runs a WQL SELECT over the class's instances (see Wql, WmiRepository).
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery())
        {
        }

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            var wql = Wql.Parse(Query?.QueryString);
            return new ManagementObjectCollection(WmiRepository.GetInstances(wql.ClassName)
                .Where(o => wql.Where(o)).Select(o => wql.Project(o)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
