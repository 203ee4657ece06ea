using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.Config;
using Tvsu.Beans;
using Tvsu.Engine;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Members of a run that the other partials call: the start of a new run (a pending cancel and a delayed restart
    /// left behind are cleared), the available-update map of the plugin database, the dialog answer, the admin's
    /// deferral and the package ids a plugin migration left to install.
    /// </summary>
    public partial class SystemUpdateAgent
    {
        private string _stackTraceString;

        /// <summary>The automatic-update request of the last options handed to a run.</summary>
        private Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest autoUpdateOptions;

        /// <summary>The close step that ends a waited install: the addin unloads when nothing else holds it.</summary>
        private object wrappedClose => (Func<bool>)(() => UnloadAddin(true));

        /// <summary>After the install of a waited prefetch session the run lets go of the instance, then the close step (the sender) runs.</summary>
        private void instance_InstallEvent(object sender, EventArgs e)
        {
            Set_IsInstancesRunning(false);
            (sender as Func<bool>)?.Invoke();
        }

        /// <summary>A new run takes over from a restart countdown that is still running, so the run can claim the instance.</summary>
        private void CancelDelayedRestart()
        {
            if (_isDelayedRestartRunning)
            {
                LogUtil.Logger.Info("A new run cancels the delayed restart.");
                SetDelayedRestartRunning(false);
            }
        }

        /// <summary>A cancel asked of an earlier search does not stop the new run.</summary>
        private void CancelStopHandleDownloadNInstall()
        {
            if (IsCancelingWhenChecking)
            {
                LogUtil.Logger.Info("IsCancelingWhenChecking set false for a new run!");
                IsCancelingWhenChecking = false;
            }
        }

        /// <summary>Keeps, and logs, where the run was started from.</summary>
        private void SetStackTraceString()
        {
            _stackTraceString = Environment.StackTrace;
            LogUtil.Logger.Info("Search and install started from: " + _stackTraceString);
        }

        /// <summary>The updates of the plugin database by package id (the ids asked for that it lacks are logged).</summary>
        private Task<Dictionary<string, Update>> GetAvailableUpdateList(string[] updatelist)
        {
            return Task.Run(() =>
            {
                var idToUpdate = new Dictionary<string, Update>();
                var updateToFolder = new Dictionary<Update, string>();
                PluginDataBase.Instance.GetPluginDataBase(ref idToUpdate, ref updateToFolder);
                foreach (var id in (updatelist ?? new string[0]).Where(id => !idToUpdate.ContainsKey(id)))
                {
                    LogUtil.Logger.Warn($"PackageID {id} is not in the plugin database.");
                }
                return idToUpdate;
            });
        }

        /// <summary>The packages of the update task that are not available any more leave it.</summary>
        private void checkAvailableUpdateToPackageInfoList(string[] updatelist, Dictionary<string, Update> availableUpdateList)
        {
            var missing = (updatelist ?? new string[0]).Where(id => availableUpdateList == null || !availableUpdateList.ContainsKey(id)).ToArray();
            if (missing.Length > 0)
            {
                LogUtil.Logger.Info("Not available, removed from the update task: " + string.Join(";", missing));
                UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(missing);
            }
        }

        /// <summary>The user's answer to the install dialog, as the metrics and the task list read it.</summary>
        private void SavePopMessageBoxResult(int result)
        {
            UpateTaskListDataBase.MessageBoxResult = (SUMessageBox.Win32DialogResult)result;
            LogUtil.Logger.Info("Pop message box result: " + UpateTaskListDataBase.MessageBoxResult);
        }

        /// <summary>
        /// True when the administrator's policy defers updates and a deferral is pending: the packages wait for the
        /// defer task, and each is handed to <paramref name="onFiltered"/>.
        /// </summary>
        private bool IsUpdateFilteredByDeferAmin<T>(IEnumerable<T> packageInfoList, Action<SystemUpdateOptions, T> onFiltered)
        {
            if (_DeferUpdatesAgent?.DeferUpdateEnabled != true || !_DeferUpdatesAgent.SupportDeferUpdate())
            {
                return false;
            }

            var options = SystemUpdateOptions.ConfigOptionsOrDefault(null);
            foreach (var package in packageInfoList ?? Enumerable.Empty<T>())
            {
                onFiltered?.Invoke(options, package);
            }
            LogUtil.Logger.Info("The updates are deferred by the administrator.");
            return true;
        }

        /// <summary>The install run for a download-and-install request (on the caller's worker).</summary>
        private Task<Tuple<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.ThreadStatus>> DownloadAndInstallUpdatesAsync(
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallRequest requestXml, uint sessionId, string clientId,
            Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, ConfirmOptions confirmOptions)
        {
            return DownloadAndInstallUpdates(intermediateResponseFunction, requestXml, clientId, sessionId, confirmOptions);
        }

        /// <summary>Downloads and installs the updates of a search's result, as the run's parameters say (the scheduled form).</summary>
        private Task DownloadAndInstallByParam(Tvt.Util.Enum.ExecuteType executeType, bool supportDefer,
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse result, Action<SystemUpdateOptions>[] systemUpdateOptions,
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest autoUpdateRequest, bool supportLater, bool autoClose, bool downloadBeforeConfirm)
        {
            return DownloadAndInstallActionForSchedulerUpdate(supportDefer, executeType, autoUpdateRequest, result, systemUpdateOptions, supportLater, autoClose, downloadBeforeConfirm);
        }

        /// <summary>The run over the three lists of a request: the download-only ones, the install-only ones and those to download and install.</summary>
        private Task<Tuple<Update[], Tvsu.Logic.ProgressThread.ThreadStatus, bool>> StartDownLoadAndInstall(Update[] downloadOnly, Update[] installOnly, Update[] downloadAndInstall, ConfirmOptions confirmOptions)
        {
            return StartDownLoadAndInstall(downloadAndInstall.Concat(installOnly).ToArray(), downloadOnly, confirmOptions);
        }

        /// <summary>The pending-task form of the install action: the packages are downloaded and installed now (not only downloaded, not forced), from the plugin database.</summary>
        public Task DownloadAndInstallAction(string[] packageIds, bool supportDefer, bool downloadOnly = false, Dictionary<string, Update> updatelist = null,
            TriggerType triggerType = TriggerType.Unknown, bool force = false, bool downloadBeforeConfirm = false)
        {
            return DownloadAndInstallAction(packageIds, supportDefer, false, (Action<SystemUpdateOptions>[])null, triggerType: triggerType, downloadBeforeConfirm: downloadBeforeConfirm);
        }

        /// <summary>
        /// The search-and-install form of the helper and migration runs: the request (or the package ids, as the
        /// request's included packages) limits the search; the packages are downloaded and installed now.
        /// </summary>
        public Task SearchAndDownloadInstallUpdates(Tvt.Util.Enum.ExecuteType executeType, string DockId = null, bool supportDefer = false,
            Action<SystemUpdateOptions>[] systemUpdateOptions = null, IEnumerable<string> packageIds = null, string clientId = null,
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest request = null, bool downloadOnlyNow = false,
            TriggerType triggerType = TriggerType.Unknown, bool ignoreDownloadBeforeConfirm = false, bool downloadBeforeConfirm = false)
        {
            var autoUpdateRequest = request ?? (packageIds == null ? null : new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest { Include = packageIds.ToArray() });
            return SearchAndDownloadInstallUpdates(executeType, DockId, supportDefer, systemUpdateOptions, autoUpdateRequest, clientId, triggerType: triggerType, downloadBeforeConfirm: downloadBeforeConfirm);
        }

        /// <summary>A status report without the install part (or without the download and install parts).</summary>
        public void SendSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SearchProgressResponse searchprogress,
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.DownloadProgressResponse downloadprogress = null)
        {
            SendSystemUpdateStatusResponse(progresstype, Percentage, searchprogress, downloadprogress, null);
        }

        /// <summary>The package ids a plugin migration left to search and install; the value is read once.</summary>
        private IEnumerable<string> Addin_GeneratePackageIdList()
        {
            const string regPath = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\PluginMigration";
            const string regName = "SearchAndInstallOnce";
            var helper = new RegistryHelper();
            var value = helper.QueryValue(regPath, regName, false);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            helper.DeleteValue(regPath, regName, false);
            return value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
