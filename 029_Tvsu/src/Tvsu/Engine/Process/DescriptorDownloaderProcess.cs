using System.Collections;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.FileDownloader;
using Tvsu.Sdk.Event;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Fetches the descriptor file of each catalogue entry the quest found into the entry's local folder; the
    /// response is the entries whose descriptor came (the descriptor loader checks them).
    /// </summary>
    public class DescriptorDownloaderProcess : AbstractProcess
    {
        private readonly CommonProcessEvent _event = new CommonProcessEvent { ProcessName = "DescriptorDownloaderProcess", GroupProcessName = "DownloaderGroup" };
        private bool _cancel;

        public override IEvent progress => _event;

        public override string GroupProcessName => _event.GroupProcessName;

        public override string processName => _event.ProcessName;

        public override void PreProcess()
        {
            _event.Progress = 0;
        }

        public override void Start()
        {
            var downloaded = new ArrayList();
            var requested = session.UpdateRequest ?? new ArrayList();
            for (int i = 0; i < requested.Count && !_cancel; i++)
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
                _event.Progress = 100 * (i + 1) / requested.Count;
            }
            session.UpdateResponse = downloaded;
        }

        public override void PostProcess()
        {
            _event.Progress = 100;
        }

        public override void Cancel()
        {
            _cancel = true;
        }
    }
}
