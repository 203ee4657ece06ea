using System;
using System.Collections;
using System.Linq;
using System.Threading;
using Tvsu.Beans;
using Tvsu.FileDownloader;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Fetches the files of the requested and deferred updates into their local folders (the installer files, or
    /// the files the task names), telling the share of bytes fetched. The response is the requested updates; with
    /// onlyDownloaded, only those whose files all came and match their hashes.
    /// </summary>
    public class DownloaderProcess : EngineStepProcess
    {
        private readonly downloadingDelegate _downloading;
        private readonly Func<Update, ArrayList> _files;
        private readonly bool _onlyDownloaded;
        private readonly ManualResetEventSlim _notPaused = new ManualResetEventSlim(true);

        public DownloaderProcess(downloadingDelegate downloading, Func<Update, ArrayList> files = null, bool onlyDownloaded = false)
            : base("DownloaderProcess", "DownloaderGroup")
        {
            _downloading = downloading;
            _files = files ?? (update => update.GetInstallerFiles());
            _onlyDownloaded = onlyDownloaded;
        }

        public override void PreProcess()
        {
            base.PreProcess();
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.downloading);
        }

        public override void Start()
        {
            var requested = (session.UpdateRequest ?? new ArrayList()).Cast<Update>().ToArray();
            var all = requested.Concat((session.DeferredUpdates ?? new ArrayList()).Cast<Update>()).ToArray();
            long total = Math.Max(1, all.Sum(u => _files(u).Cast<FileToDownloadBean>().Sum(f => f.Size)));
            long done = 0;
            var downloaded = new ArrayList();
            foreach (var update in all)
            {
                bool complete = true;
                foreach (FileToDownloadBean file in _files(update))
                {
                    _notPaused.Wait();
                    if (Canceled)
                    {
                        throw new Tvt.Util.UserCancelException("The download was canceled.");
                    }
                    complete &= new GeneralDownloader().Download(file) && Tvt.Util.EnvironmentUtilities.CheckCrc(file.LocalPath, file.CRC);
                    done += file.Size;
                    Event.Progress = (int)(100 * done / total);
                    _downloading?.Invoke(Event.Progress);
                }
                if ((complete || !_onlyDownloaded) && requested.Contains(update))
                {
                    downloaded.Add(update);
                }
            }
            session.UpdateResponse = downloaded;
        }

        public override void Cancel()
        {
            base.Cancel();
            _notPaused.Set();
        }

        public bool Pause(bool pause)
        {
            if (pause)
            {
                _notPaused.Reset();
            }
            else
            {
                _notPaused.Set();
            }
            return true;
        }
    }
}
