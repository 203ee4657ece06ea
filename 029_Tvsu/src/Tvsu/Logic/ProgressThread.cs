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
        public Task<ThreadStatus> ThreadStartDownload(List<Update> updates, bool install)
        {
            var list = (updates ?? new List<Update>()).ToArray();
            return PluginController.Instance.DownLoadAndInstallUpdates(install ? list : new Update[0], install ? new Update[0] : list, null);
        }

        public Task ThreadBeginDownload(List<Update> updates) => ThreadStartDownload(updates, false);

        /// <summary>Installs the saved updates with these ids.</summary>
        public async Task<InstallThreadStatus> ThreadStartMultipleInstall(string[] packageIds)
        {
            var updates = await UpateTaskListDataBase.Instance.GetPackageListForDownloadByUpateIDList(packageIds);
            if (_sessionId != 0)
            {
                UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(_sessionId);
            }
            var status = await ThreadStartDownload(updates, true);
            return new InstallThreadStatus
            {
                er = (int)(status == ThreadStatus.FINISHED ? ErrorCode.ER_OK : ErrorCode.ER_InstallerBusy_InProgress),
                il = (int)(status == ThreadStatus.Cancel ? InstallThreadCode.IL.IL_ForceMode_CancelInstall : InstallThreadCode.IL.IL_ForceMode_UserAgreeInstall),
            };
        }

        /// <summary>Installs the updates of the prefetch tasks still needed (the task list's pending ones when there are none), in this process.</summary>
        public InstallThreadStatus StartMultiInstallInProcess(bool isSupportDefer = false, bool isSupportLater = false, bool isForController = false)
        {
            var db = UpateTaskListDataBase.Instance;
            UpateTaskListDataBase.isSupportDefer = isSupportDefer;
            UpateTaskListDataBase.isSupportLater = isSupportLater;
            var tasks = db.updateTaskList.Where(t => t.Status != UpdateTaskStatus.NoLongerNeeded).ToList();
            string[] ids = tasks.Count > 0 ? tasks.SelectMany(t => t.UpdateId).Distinct().ToArray() : db.GetTaskPendingUpdateList();
            var result = ThreadStartMultipleInstall(ids).Result;
            db.updateTaskList.Clear();
            return result;
        }

        public enum ResultStatus
        {
            Successful = 0,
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
