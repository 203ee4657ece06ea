using System.Collections.Generic;
using Tvsu.Engine.Process;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Task
{
    /// <summary>Downloads the requested updates, then installs them (the response: the updates with their results).</summary>
    public class InstallUpdatesTask : Task
    {
        private readonly downloadingDelegate _downloading;

        public InstallUpdatesTask(downloadingDelegate downloading, bool report)
        {
            _downloading = report ? downloading : null;
        }

        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return EngineSteps.Install(_downloading);
        }
    }
}
