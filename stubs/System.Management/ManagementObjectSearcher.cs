// Stand-in for WMI (System.Management): runs a WQL SELECT over the class's instances (see Wql, WmiRepository).
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query)
        {
        }

        public ManagementObjectCollection Get()
        {
            var wql = Wql.Parse(_query?.QueryString);
            return new ManagementObjectCollection(WmiRepository.GetInstances(wql.ClassName)
                .Where(o => wql.Where(o)).Select(o => wql.Project(o)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
