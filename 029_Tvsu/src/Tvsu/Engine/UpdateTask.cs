using System;
using System.Linq;
using Tvsu.Beans;

namespace Tvsu.Engine
{
    /// <summary>
    /// A prefetch task: the updates a caller asked to install, downloaded ahead in the background and installed
    /// later by ProgressThread.StartMultiInstallInProcess. It runs only when no other task downloads or installs.
    /// </summary>
    public class UpdateTask
    {
        private UpateTaskListDataBase _db;
        private uint _sessionId;

        public string[] UpdateId { get; private set; } = new string[0];

        public Enum Trigger { get; private set; }

        public string ClientId { get; private set; }

        public bool IsForContractForce { get; private set; }

        /// <summary>The session of the task that ran before this one.</summary>
        public uint PreviousSessionId { get; private set; }

        public UpdateTaskStatus Status { get; set; } = UpdateTaskStatus.WaitingDownload;

        public static UpdateTask CreateInstance(UpateTaskListDataBase db, Enum trigger, string[] updateIds, uint sessionId, string clientId, bool prefetch, bool isForContractForce)
        {
            return new UpdateTask
            {
                _db = db,
                Trigger = trigger,
                UpdateId = updateIds ?? new string[0],
                _sessionId = sessionId,
                ClientId = clientId,
                IsForContractForce = isForContractForce,
            };
        }

        /// <summary>Starts the download of the task's updates; false when another task is downloading or installing.</summary>
        public bool DoTask()
        {
            string stage = _db.GetUpdateTaskStage();
            if (stage == UpdateTaskStage.downloading.ToString() || stage == UpdateTaskStage.installing.ToString())
            {
                return false;
            }
            uint previous;
            uint.TryParse(_db.GetUpdateTaskSessionId(), out previous);
            PreviousSessionId = previous;
            var updates = _db.GetPackageListForDownloadByUpateIDList(UpdateId).Result.ToArray();
            _db.CreateUpdateTaskListBeforeDownloadAndInstall(updates, _sessionId);
            Tvsu.Logic.PluginController.Instance.DownLoadAndInstallUpdates(new Update[0], updates, null).ContinueWith(t =>
                Status = t.Result == Tvsu.Logic.ProgressThread.ThreadStatus.FINISHED ? UpdateTaskStatus.WaitingInstall : UpdateTaskStatus.downloadfailed);
            return true;
        }
    }
}
