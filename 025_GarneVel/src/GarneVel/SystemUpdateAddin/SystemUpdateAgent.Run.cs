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
