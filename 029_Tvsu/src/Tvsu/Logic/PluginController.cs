using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using static Tvsu.Logic.ProgressThread;

namespace Tvsu.Logic
{
    /// <summary>
    /// The addin's door to the update engine (SuSdk): a search (the engine's checks, its catalogue quest, descriptor
    /// loading and rules) and a download-and-install run, each on a worker, with the engine task's progress told to
    /// the caller. The updates the last run found or worked on are kept (UpdateDetails).
    /// </summary>
    public sealed class PluginController
    {
        private static readonly Lazy<PluginController> _instance = new Lazy<PluginController>(() => new PluginController());

        private readonly object _sync = new object();
        private Update[] _updates = new Update[0];
        private string _exceptionMessage = string.Empty;

        public static PluginController Instance => _instance.Value;

        /// <summary>The updates the last search found (and the last run worked on).</summary>
        public Update[] UpdateDetails()
        {
            lock (_sync)
            {
                return _updates;
            }
        }

        /// <summary>The error that ended the last search ("" when none did).</summary>
        public string ExceptionMessage()
        {
            return _exceptionMessage;
        }

        /// <summary>Asks the engine's running task to stop.</summary>
        public bool Cancel(string what)
        {
            LogUtil.Logger.Info("PluginController: cancel " + what);
            SuSdk.Instance.CancelCurrentTask();
            return true;
        }

        public bool PauseDownload() => SuSdk.Instance.PauseCurrentTask(true);

        public bool ResumeDownload() => SuSdk.Instance.PauseCurrentTask(false);

        /// <summary>Searches; the engine's refusals (server, catalogue) end the returned task with their error.</summary>
        public Task<ResultStatus> SearchUpdates(pluginsearchprogressDelegate progress, Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, AutoUpdateRequest autoUpdateRequest)
        {
            return Task.Run(() =>
            {
                _exceptionMessage = string.Empty;
                Update[] found;
                try
                {
                    using (Follow(e => progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = StepOf(e), Percentage = e.Progress })))
                    {
                        found = SuSdk.Instance.GetApplicableUpdates(folder => LogUtil.Logger.Info("Searching " + folder), message => _exceptionMessage = message,
                            executeType, isCmdNeedFilter, autoUpdateRequest);
                    }
                }
                catch (Tvt.Util.UserCancelException ex)
                {
                    _exceptionMessage = ex.Message;
                    return ResultStatus.CANCELLED;
                }
                catch (Exception ex)
                {
                    _exceptionMessage = ex.Message;
                    throw;
                }
                lock (_sync)
                {
                    _updates = found;
                }
                progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = SEARCH_STEP.Finished, Percentage = 100 });
                return found.Length > 0 ? ResultStatus.Successful : ResultStatus.NO_UPDATES;
            });
        }

        /// <summary>Downloads the download-only updates, then downloads and installs the others (the engine's package installer records each result).</summary>
        public Task<ThreadStatus> DownLoadAndInstallUpdates(Update[] installList, Update[] downloadOnlyList, plugindownloadandinstallprogressDelegate progress)
        {
            return Task.Run(() => Run(installList ?? new Update[0], downloadOnlyList ?? new Update[0], progress));
        }

        /// <summary>Asks the confirmation first (with the updates to install); a refusal installs nothing.</summary>
        public async Task<Tuple<ThreadStatus, bool>> DownloadAndInstallUpdatesWithConfirmation(Update[] installList, Update[] downloadOnlyList,
            plugindownloadandinstallprogressDelegate progress, Func<Update[], bool> confirm)
        {
            if (confirm != null && installList != null && installList.Length > 0 && !confirm(installList))
            {
                return Tuple.Create(ThreadStatus.Cancel, false);
            }
            var status = await DownLoadAndInstallUpdates(installList, downloadOnlyList, progress);
            bool hasDock = (installList ?? new Update[0]).Any(u => u.Package?.PackageType?.Type == Tvt.XmlPackageProcessor.PackageType.dFirmware);
            return Tuple.Create(status, hasDock);
        }

        private ThreadStatus Run(Update[] installList, Update[] downloadOnlyList, plugindownloadandinstallprogressDelegate progress)
        {
            var all = installList.Concat(downloadOnlyList).ToArray();
            lock (_sync)
            {
                _updates = all;
            }
            var info = new DOWNLOAD_AND_INSTALL_PROGRESS_INFO();
            info.DownloadProgress.TotalNumber = all.Length;
            info.DownloadProgress.TotalSize = all.Sum(u => u.DownloadSize);
            info.InstallProgress.TotalNumber = installList.Length;
            Tvt.FileDownloader.downloadingDelegate downloading = percent =>
            {
                info.CurrentActionType = CURRENT_ACTION_TYPE.DOWNLOAD;
                info.DownloadProgress.Percentage = percent;
                info.DownloadProgress.DownloadSize = info.DownloadProgress.TotalSize * percent / 100;
                progress?.Invoke(info);
            };
            using (Follow(e =>
            {
                if (e is InstallProcessEvent install)
                {
                    info.CurrentActionType = CURRENT_ACTION_TYPE.INSTALL;
                    info.InstallProgress.PackageID = install.CurrentDescriptionInstalling;
                    info.InstallProgress.DownloadNumber = install.CurrentUpdateInstalled;
                    info.InstallProgress.Percentage = install.Progress;
                    progress?.Invoke(info);
                }
            }))
            {
                if (downloadOnlyList.Length > 0 && SuSdk.Instance.DownloadUpdates(downloadOnlyList, null, downloading) == null)
                {
                    return ThreadStatus.Cancel;
                }
                if (installList.Length > 0)
                {
                    SuSdk.Instance.InstallUpdates(installList, null, downloading);
                }
            }
            return installList.Any(u => u.Status == UpdateStatus.CANCELED) ? ThreadStatus.Cancel : ThreadStatus.FINISHED;
        }

        /// <summary>Tells the running engine task's process progress every 300 ms until disposed.</summary>
        private static IDisposable Follow(Action<IEvent> report)
        {
            IEvent last = null;
            return new Timer(_ =>
            {
                try
                {
                    var current = SuSdk.Instance.getCurrentTaskProgress().CurrentProcess;
                    if (current != null && (last == null || current.ProcessName != last.ProcessName || current.Progress != last.Progress))
                    {
                        last = current;
                        report(current);
                    }
                }
                catch (NullReferenceException)
                {
                    // No engine task has started yet.
                }
            }, null, 0, 300);
        }

        private static SEARCH_STEP StepOf(IEvent e)
        {
            switch (e.ProcessName)
            {
                case "HelpCenterQuestProcess": return SEARCH_STEP.DownloadCatalog;
                case "ApplicabilityProcess": return SEARCH_STEP.Detect;
                default: return SEARCH_STEP.DownloadDescriptors;
            }
        }
    }
}
