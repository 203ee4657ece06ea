using System.Linq;
using Tvsu.Beans;

namespace Tvsu.Coreq
{
    /// <summary>Co-requisites: an update whose co-requisite updates are neither in the list nor installed can't be installed.</summary>
    public class CoreqProcessor
    {
        /// <summary>The updates whose co-requisites are all in the list or already installed.</summary>
        public Update[] DependPackageCheck(Update[] updates)
        {
            updates = updates ?? new Update[0];
            var ids = updates.Select(u => u.Id).ToList();
            return updates.Where(u => (u.Detector?.CoreqUpdates ?? new Update[0])
                .All(c => ids.Contains(c.Id) || c.Status == UpdateStatus.INSTALL_SUCCESSFUL)).ToArray();
        }
    }
}
