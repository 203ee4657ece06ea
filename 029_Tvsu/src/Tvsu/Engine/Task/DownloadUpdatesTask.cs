using System.Collections.Generic;
using Tvsu.Engine.Process;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Task
{
    /// <summary>Downloads the requested and deferred updates without installing them (the response: those downloaded).</summary>
    public class DownloadUpdatesTask : Task
    {
        private readonly downloadingDelegate _downloading;

        public DownloadUpdatesTask(downloadingDelegate downloading, bool report)
        {
            _downloading = report ? downloading : null;
        }

        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new DownloaderProcess(_downloading, onlyDownloaded: true);
        }
    }
}
