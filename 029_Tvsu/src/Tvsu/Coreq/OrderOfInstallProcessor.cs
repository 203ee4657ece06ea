using System.Collections.Generic;
using System.Linq;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Coreq
{
    /// <summary>
    /// The order updates install in: each after its co-requisites in the list; those needing no restart before
    /// those that restart the machine, so a restart comes last.
    /// </summary>
    public class OrderOfInstallProcessor
    {
        public Update[] ProcessUpdates(Update[] updates)
        {
            var byRestart = (updates ?? new Update[0]).OrderBy(u => (u.Package?.Reboot?.Type ?? RebootType.NONE) == RebootType.NONE ? 0 : 1).ToList();
            var ordered = new List<Update>();
            foreach (var update in byRestart)
            {
                Add(update, byRestart, ordered, new HashSet<Update>());
            }
            return ordered.ToArray();
        }

        private static void Add(Update update, List<Update> all, List<Update> ordered, HashSet<Update> visiting)
        {
            if (ordered.Contains(update) || !visiting.Add(update))
            {
                return;
            }
            foreach (var coreq in update.Detector?.CoreqUpdates ?? new Update[0])
            {
                var inList = all.FirstOrDefault(u => u.Id == coreq.Id);
                if (inList != null)
                {
                    Add(inList, all, ordered, visiting);
                }
            }
            ordered.Add(update);
        }
    }
}
