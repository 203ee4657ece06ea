using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Util;

namespace Tvsu.Logic
{
    /// <summary>
    /// The engine's run outcomes (their numbers are the status codes of the contract replies: 0 success), and the
    /// download and install runs of prefetch tasks, handed to PluginController.
    /// </summary>
    public class ProgressThread
    {
        private readonly uint _sessionId;
        private string[] _packageIds = new string[0];

        public ProgressThread() : this(0)
        {
        }

        public ProgressThread(uint sessionId, UpdateSource updateSource = UpdateSource.SystemUpdate)
        {
            _sessionId = sessionId;
            LockUpdateSource = updateSource;
        }

        /// <summary>Who the run is for.</summary>
        public UpdateSource LockUpdateSource { get; set; }

        /// <summary>The result of an install run: an ErrorCode and the InstallThreadCode.IL the run ended with.</summary>
        public class InstallThreadStatus
        {
            public int er;
            public int il;
        }

        /// <summary>Downloads the updates (and installs them when install is set).</summary>
        public Task<ThreadStatus> ThreadStartDownload(List<Update> updates, bool install = false)
        {
            var list = (updates ?? new List<Update>()).ToArray();
            return PluginController.Instance.DownLoadAndInstallUpdates(install ? list : new Update[0], install ? new Update[0] : list, null);
        }

        public Task ThreadBeginDownload(List<Update> updates) => ThreadStartDownload(updates, false);

        /// <summary>
        /// Prepares the install of the saved updates with these ids and decides it from the user's answer to the
        /// install dialog (UpateTaskListDataBase.MessageBoxResult): agree, later, delay (when deferring is offered)
        /// or cancel; with no answer a forced install goes ahead (forceMode) or is canceled. The install itself is
        /// ThreadBeginInstall (or ThreadBeginInstallWithoutReboot). er is busy while another task runs or a forced
        /// restart is pending.
        /// </summary>
        public Task<InstallThreadStatus> ThreadStartMultipleInstall(string[] packageIds, bool forceMode = false, System.Enum triggerType = null, bool decreaseDeferCount = false)
        {
            _packageIds = packageIds ?? new string[0];
            if (triggerType != null)
            {
                UpateTaskListDataBase.triggerType = triggerType;
            }
            var db = UpateTaskListDataBase.Instance;
            string stage = db.GetUpdateTaskStage();
            ErrorCode er = stage == UpdateTaskStage.downloading.ToString() || stage == UpdateTaskStage.installing.ToString() ? ErrorCode.ER_InstallerBusy_InProgress
                : DataBase.Instance.IsRebootTaskpendingForForcePackage() ? ErrorCode.ER_InstallerBusy_PendingReboot : ErrorCode.ER_OK;
            InstallThreadCode.IL il;
            switch (UpateTaskListDataBase.MessageBoxResult)
            {
                case SUMessageBox.Win32DialogResult.OK_YES:
                case SUMessageBox.Win32DialogResult.YES_OK_Cancel:
                case SUMessageBox.Win32DialogResult.YES_OK_Later:
                    il = InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall;
                    break;
                case SUMessageBox.Win32DialogResult.Later:
                case SUMessageBox.Win32DialogResult.Timeout_Later:
                    il = InstallThreadCode.IL.IL_ForceMode_Later;
                    break;
                case SUMessageBox.Win32DialogResult.UnExpected:
                    il = forceMode ? InstallThreadCode.IL.IL_ForceMode_ForceInstall : InstallThreadCode.IL.IL_ForceMode_CancelInstall;
                    break;
                default:
                    il = UpateTaskListDataBase.isSupportDefer ? InstallThreadCode.IL.IL_ForceMode_DelayInstall : InstallThreadCode.IL.IL_ForceMode_CancelInstall;
                    break;
            }
            return Task.FromResult(new InstallThreadStatus { er = (int)er, il = (int)il });
        }

        /// <summary>Installs the prepared updates; a restart is then needed when one of them asks for it.</summary>
        public async Task ThreadBeginInstall()
        {
            var updates = await Install(_packageIds);
            ExitWindows.BNeedReboot = updates.Any(u => u.Status == UpdateStatus.INSTALL_SUCCESSFUL &&
                (u.Package?.Reboot?.Type ?? Tvt.XmlPackageProcessor.RebootType.NONE) != Tvt.XmlPackageProcessor.RebootType.NONE);
        }

        /// <summary>Installs the prepared updates without restarting afterwards.</summary>
        public async Task ThreadBeginInstallWithoutReboot()
        {
            await Install(_packageIds);
            ExitWindows.BNeedReboot = false;
        }

        /// <summary>Installs the updates of the prefetch tasks still needed (the task list's pending ones when there are none), in this process.</summary>
        public InstallThreadStatus StartMultiInstallInProcess(bool isSupportDefer = false, bool isSupportLater = false, bool isForController = false)
        {
            var db = UpateTaskListDataBase.Instance;
            UpateTaskListDataBase.isSupportDefer = isSupportDefer;
            UpateTaskListDataBase.isSupportLater = isSupportLater;
            var tasks = db.updateTaskList.Where(t => t.Status != UpdateTaskStatus.NoLongerNeeded).ToList();
            string[] ids = tasks.Count > 0 ? tasks.SelectMany(t => t.UpdateId).Distinct().ToArray() : db.GetTaskPendingUpdateList();
            var updates = Install(ids).Result;
            db.updateTaskList.Clear();
            bool failed = updates.Any(u => u.Status != UpdateStatus.INSTALL_SUCCESSFUL);
            return new InstallThreadStatus
            {
                er = (int)ErrorCode.ER_OK,
                il = (int)(failed ? InstallThreadCode.IL.IL_ForceMode_CancelInstall : InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall),
            };
        }

        private async Task<List<Update>> Install(string[] packageIds)
        {
            var updates = await UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(packageIds ?? new string[0]);
            if (_sessionId != 0)
            {
                UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(_sessionId);
            }
            await ThreadStartDownload(updates, true);
            return updates;
        }

        /// <summary>
        /// A run's result. Callers name Successful also Success and SUCCESS, NO_UPDATES also NoUpdateAvailable; the aliases
        /// stand where Mono's ToString (a binary search of the values in declaration order) still gives the first name.
        /// </summary>
        public enum ResultStatus
        {
            Success = Successful,
            Successful = 0,
            SUCCESS = Successful,
            NoUpdateAvailable = NO_UPDATES,
            NO_UPDATES = 1,
            NO_CONNECTION = 2,
            CANCELLED = 3,
            UNKNOWN = 4,
            INVALID_XML_INPUT = 5,
            COMPLETED = 6,
            SUCCESS_REBOOT_Required = 7,
            SuccessfulNotNeed = 8,
            SearchCancel = 9,
            Failure = 10,
            TaskStatusOk = 11,
            TaskStatusError = 12,
            CancelDownloadAndInstallation = 13,
            DeferDownloadAndInstallation = 14,
            DownloadAndInstallationFailed = 15,
            ExceptionDownloadAndInstall = 16,
            CancelInstallSuccessful = 17,
            CancelCheckUpdateSuccessful = 18,
        }

        /// <summary>The state of a download-and-install run.</summary>
        public enum ThreadStatus
        {
            idle,
            Success,
            FINISHED,
            BeignCancelled,
            Cancel,
        }
    }
}
