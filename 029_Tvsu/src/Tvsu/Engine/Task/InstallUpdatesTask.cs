using System.Collections.Generic;
using Tvsu.Engine.Process;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Task
{
    /// <summary>
    /// Downloads the requested and deferred updates, then installs the requested ones (the package installer; the
    /// deferred ones are kept for later). The response is the updates with their results.
    /// </summary>
    public class InstallUpdatesTask : Task
    {
        private readonly downloadingDelegate _downloading;

        public InstallUpdatesTask(downloadingDelegate downloading, bool report)
        {
            _downloading = report ? downloading : null;
        }

        /// <summary>Set when the updates installed are deferred ones (their install was put off earlier).</summary>
        public bool InstallDeferred { get; set; }

        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new DownloaderProcess(_downloading);
            yield return new PackageInstallerProcess();
        }
    }
}
