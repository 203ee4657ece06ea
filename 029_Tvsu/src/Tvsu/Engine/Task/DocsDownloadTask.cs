using System.Collections.Generic;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    /// <summary>Fetches the readme (or licence) files of the requested updates.</summary>
    public class DocsDownloadTask : Task
    {
        private readonly bool _ignoreCrcAndSize;

        public DocsDownloadTask(bool ignoreCrcAndSize)
        {
            _ignoreCrcAndSize = ignoreCrcAndSize;
        }

        /// <summary>True for the readme files, false for the licence files.</summary>
        public bool Readme { get; set; } = true;

        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new DownloaderProcess(null, update => Readme ? update.GetReadmeFiles() : update.GetLicenseFiles(), !_ignoreCrcAndSize);
        }
    }
}
