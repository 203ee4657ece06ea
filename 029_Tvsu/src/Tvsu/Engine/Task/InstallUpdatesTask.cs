using System.Collections.Generic;
using System.Linq;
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

        /// <summary>Whether the deferred updates are installed too (otherwise they are only downloaded).</summary>
        public bool InstallDeferred { get; set; }

        protected override IEnumerable<AbstractProcess> Processes()
        {
            if (InstallDeferred && Session.DeferredUpdates != null)
            {
                Session.UpdateRequest = new System.Collections.ArrayList(Session.DeferredUpdates.ToArray().Concat((Session.UpdateRequest ?? new System.Collections.ArrayList()).ToArray()).ToArray());
                Session.DeferredUpdates = null;
            }
            yield return EngineSteps.Install(_downloading);
        }
    }
}
