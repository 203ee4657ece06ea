using System.Collections;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.FileDownloader;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Fetches the descriptor file of each catalogue entry the quest found into the entry's local folder; the
    /// response is the entries whose descriptor came (the descriptor loader checks them).
    /// </summary>
    public class DescriptorDownloaderProcess : EngineStepProcess
    {
        public DescriptorDownloaderProcess() : base("DescriptorDownloaderProcess", "DownloaderGroup")
        {
        }

        public override void Start()
        {
            var downloaded = new ArrayList();
            var requested = session.UpdateRequest ?? new ArrayList();
            for (int i = 0; i < requested.Count && !Canceled; i++)
            {
                var update = (Update)requested[i];
                var descriptor = (FileToDownloadBean)update.GetXmlDescriptorFile()[0];
                if (new GeneralDownloader().Download(descriptor))
                {
                    downloaded.Add(update);
                }
                else
                {
                    LogUtil.Logger.Info("DescriptorDownloaderProcess: left out " + descriptor.ServerPath);
                }
                Event.Progress = 100 * (i + 1) / requested.Count;
            }
            session.UpdateResponse = downloaded;
        }
    }
}
