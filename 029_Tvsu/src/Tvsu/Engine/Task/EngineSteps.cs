using System;
using System.Collections;
using System.Linq;
using Tvsu.Beans;
using Tvsu.Engine.Process;
using Tvsu.Logic;
using Tvt.FileDownloader;

namespace Tvsu.Engine.Task
{
    /// <summary>The engine steps the tasks are made of; each hands its work to PluginController.</summary>
    internal static class EngineSteps
    {
        public static EngineProcess Search(Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest request)
        {
            return new EngineProcess("SearchProcess", p =>
            {
                var status = PluginController.Instance.SearchUpdates(info => p.Percent = info.Percentage, executeType, isCmdNeedFilter, request).Result;
                if (status == ProgressThread.ResultStatus.NO_CONNECTION)
                {
                    throw new Exception(PluginController.Instance.ExceptionMessage());
                }
                p.Session.UpdateResponse = new ArrayList(PluginController.Instance.UpdateDetails());
            });
        }

        /// <summary>Downloads (without installing) the requested and deferred updates; the response is those downloaded.</summary>
        public static EngineProcess Download(downloadingDelegate downloading)
        {
            return new EngineProcess("DownloadProcess", p =>
            {
                var updates = Updates(p.Session.UpdateRequest).Concat(Updates(p.Session.DeferredUpdates)).ToArray();
                PluginController.Instance.DownLoadAndInstallUpdates(new Update[0], updates, info =>
                {
                    p.Percent = info.DownloadProgress.Percentage;
                    downloading?.Invoke(info.DownloadProgress.Percentage);
                }).Wait();
                p.Session.UpdateResponse = new ArrayList(updates.Where(u => u.Status != UpdateStatus.DOWNLOAD_FAILED).ToArray());
            });
        }

        /// <summary>Downloads and installs the requested updates (the deferred ones are only downloaded); the response is the requested updates with their results.</summary>
        public static EngineProcess Install(downloadingDelegate downloading)
        {
            return new EngineProcess("InstallProcess", p =>
            {
                var updates = Updates(p.Session.UpdateRequest);
                PluginController.Instance.DownLoadAndInstallUpdates(updates, Updates(p.Session.DeferredUpdates), info =>
                {
                    p.Percent = info.DownloadProgress.Percentage;
                    downloading?.Invoke(info.DownloadProgress.Percentage);
                }).Wait();
                p.Session.UpdateResponse = new ArrayList(updates);
            });
        }

        /// <summary>Fetches the readme (or licence) files of the requested updates.</summary>
        public static EngineProcess DownloadDocs(bool ignoreCrcAndSize, bool readme)
        {
            return new EngineProcess("DocsDownloadProcess", p =>
            {
                var updates = Updates(p.Session.UpdateRequest).ToArray();
                foreach (var update in updates)
                {
                    foreach (FileToDownloadBean file in (readme ? update.GetReadmeFiles() : update.GetLicenseFiles()).Cast<FileToDownloadBean>())
                    {
                        PluginController.Fetch(file.ServerPath, file.LocalPath);
                        if (!ignoreCrcAndSize && !Tvt.Util.EnvironmentUtilities.CheckCrc(file.LocalPath, file.CRC))
                        {
                            throw new System.IO.IOException(file.LocalPath + " does not match its hash.");
                        }
                    }
                }
                p.Session.UpdateResponse = new ArrayList(updates);
            });
        }

        /// <summary>Checks that the update server answers (its catalogue can be read).</summary>
        public static EngineProcess Hello()
        {
            return new EngineProcess("HelloProcess", p =>
                PluginController.ReadText(PluginController.Combine(Tvsu.Environment.EnvironmentManager.Instance.SelectionServer, "catalog.xml")));
        }

        private static Update[] Updates(ArrayList list) => list == null ? new Update[0] : list.Cast<Update>().ToArray();
    }
}
