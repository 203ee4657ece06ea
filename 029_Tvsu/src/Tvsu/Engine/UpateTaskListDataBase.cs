using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Tvsu.Beans;

namespace Tvsu.Engine
{
    /// <summary>Progress of the detection that follows installs pending a restart.</summary>
    public delegate void detectInstallProgressDelegate(int percentage, bool isReport);

    /// <summary>One package of the update task and its state (an Item of UpdateTaskList.xml).</summary>
    public sealed class UpdateStatusItem
    {
        [XmlAttribute(AttributeName = "PackageId")]
        public string PackageID { get; set; }

        [XmlAttribute(AttributeName = "Status")]
        public string Status { get; set; }
    }

    /// <summary>The update task as UpdateTaskList.xml keeps it (the legacy plugin's file that 019 migrates).</summary>
    [XmlRoot(ElementName = "UpateTaskListInfo", Namespace = null)]
    public sealed class UpateTaskListInfo
    {
        [XmlAttribute(AttributeName = "Stage")]
        public string Stage { get; set; }

        [XmlAttribute(AttributeName = "SessionId")]
        public uint SessionId { get; set; }

        [XmlAttribute(AttributeName = "AppName")]
        public string AppName { get; set; }

        [XmlAttribute(AttributeName = "LaunchMode")]
        public string LaunchMode { get; set; }

        [XmlAttribute(AttributeName = "InstallTime")]
        public string InstallTime { get; set; }

        [XmlArray("UpdateStatusList"), XmlArrayItem("Item")]
        public UpdateStatusItem[] UpdateStatusList { get; set; } = new UpdateStatusItem[0];
    }

    /// <summary>
    /// The current update task: its stage, who started it, its packages and their states, and the result of the last
    /// check for updates. The task is kept in UpdateTaskList.xml in the addin's session folder, so a task that a
    /// restart interrupts (installs pending a restart) is taken up again.
    /// </summary>
    public sealed class UpateTaskListDataBase
    {
        public const string FileName = "UpdateTaskList.xml";
        private const string FirstSchedulerValue = "FirstTimeSchedulerDone";
        private const string InstallTimeValue = "LastInstallTime";

        private static readonly Lazy<UpateTaskListDataBase> _instance = new Lazy<UpateTaskListDataBase>(() => new UpateTaskListDataBase());

        private readonly object _sync = new object();
        private UpateTaskListInfo _info;
        private CheckForUpdatesResult _checkForUpdatesResult;
        private int _cachedInstallPercent;
        private bool _refreshUpdateList;

        public static UpateTaskListDataBase Instance => _instance.Value;

        // Options of the run in progress, as the addin sets them before an install.
        public static bool isSupportDefer { get; set; }
        public static bool isSupportLater { get; set; }
        public static bool isSupportSilient { get; set; }
        public static bool autoClose { get; set; }
        public static int TaskSchedulerReason { get; set; }
        public static SUMessageBox.Win32DialogResult MessageBoxResult { get; set; }

        /// <summary>Set while the detection after a restart runs.</summary>
        public static bool IsDetectInstallFlag { get; private set; }

        /// <summary>The client app of the current task.</summary>
        public string CurrentAppName { get; set; } = string.Empty;

        public static string FilePath => Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", FileName);

        public UpateTaskListDataBase()
        {
            _info = Load() ?? new UpateTaskListInfo { Stage = UpdateTaskStage.Idle.ToString() };
        }

        /// <summary>The text a package state is reported as in replies.</summary>
        public static string GetStatusStringForResponse(string status)
        {
            UpdateTaskStatus value;
            if (!Enum.TryParse(status, true, out value))
            {
                return status;
            }
            switch (value)
            {
                case UpdateTaskStatus.WaitingDownload: return "WaitingDownload";
                case UpdateTaskStatus.WaitingInstall:
                case UpdateTaskStatus.pendinginstall: return "WaitingInstall";
                case UpdateTaskStatus.installing: return UpdateStatusValue.Installing;
                case UpdateTaskStatus.installed:
                case UpdateTaskStatus.IsSucceeded:
                case UpdateTaskStatus.Completed: return "Success";
                case UpdateTaskStatus.pendingreboot:
                case UpdateTaskStatus.pendingdetectinstall: return "PendingReboot";
                case UpdateTaskStatus.downloadfailed: return "DownloadFailed";
                case UpdateTaskStatus.canceled:
                case UpdateTaskStatus.UserCanceled: return "Canceled";
                case UpdateTaskStatus.NOT_ENOUGH_DISKSPACE: return "NotEnoughDiskSpace";
                default: return "InstallFailed";
            }
        }

        public void SetUpdateTaskStage(UpdateTaskStage stage) => Change(i => i.Stage = stage.ToString());

        public string GetUpdateTaskStage() => Read(i => i.Stage);

        public void SetUpdateTaskSessionId(uint sessionId) => Change(i => i.SessionId = sessionId);

        /// <summary>The session the task was started for, or "" when none was.</summary>
        public string GetUpdateTaskSessionId() => Read(i => i.SessionId == 0 ? string.Empty : i.SessionId.ToString());

        public string GetUpdateTaskAppName() => Read(i => i.AppName) ?? string.Empty;

        public string GetLaunchMode() => Read(i => i.LaunchMode) ?? string.Empty;

        /// <summary>Whether the task was started from the client app (so it is shown there when it ends).</summary>
        public bool GetIsLaunchVantage() => !string.IsNullOrEmpty(GetUpdateTaskAppName());

        public void CreatUpateTaskListBeforeManualSearch(uint sessionId) => New(UpdateTaskStage.manualchecking, sessionId, CurrentAppName, "Manual");

        public void CreatUpateTaskListBeforeSchedulerSearch(bool isFirstTimeScheduler) => New(UpdateTaskStage.checking, 0, string.Empty, isFirstTimeScheduler ? "FirstScheduler" : "Scheduler");

        public void CreatUpateTaskListBeforeCmdAutoUpdate(string appName) => New(UpdateTaskStage.cmdchecking, 0, appName, "Cmd");

        public void CreateUpdateTaskListBeforeDockUpdate() => New(UpdateTaskStage.checking, 0, string.Empty, "Dock");

        /// <summary>Starts a task over the updates, each waiting for its download.</summary>
        public void CreateUpdateTaskListBeforeDownloadAndInstall(Update[] updates, uint sessionId = 0, string appName = null, bool isSUH = false)
        {
            Change(i =>
            {
                i.Stage = UpdateTaskStage.downloading.ToString();
                i.SessionId = sessionId;
                i.AppName = appName ?? i.AppName;
                i.LaunchMode = isSUH ? "SUHelper" : i.LaunchMode;
                i.UpdateStatusList = (updates ?? new Update[0]).Select(u => new UpdateStatusItem { PackageID = u.Id, Status = UpdateTaskStatus.WaitingDownload.ToString() }).ToArray();
            });
            _cachedInstallPercent = 0;
        }

        public UpdateStatusItem[] GetUpdateStatusList() => Read(i => i.UpdateStatusList?.ToArray());

        public void ClearUpdateStatusList() => Change(i => i.UpdateStatusList = new UpdateStatusItem[0]);

        public void ChangeUpdateTaskStatus(string packageId, UpdateTaskStatus status, bool save = true, bool isRebootNeeded = false)
        {
            // An installed package that needs a restart waits for it.
            if (isRebootNeeded && status == UpdateTaskStatus.installed)
            {
                status = UpdateTaskStatus.pendingreboot;
            }
            Change(i =>
            {
                foreach (var item in i.UpdateStatusList.Where(s => s.PackageID == packageId))
                {
                    item.Status = status.ToString();
                }
            });
        }

        /// <summary>Drops the packages from the task.</summary>
        public void UpdateUpdateTaskListByRemovelist(string[] packageIds)
        {
            var remove = new HashSet<string>(packageIds ?? new string[0]);
            Change(i => i.UpdateStatusList = i.UpdateStatusList.Where(s => !remove.Contains(s.PackageID)).ToArray());
        }

        /// <summary>Ends the task when none of its packages is left to do, and has the update list read again.</summary>
        public void CheckAndNotify()
        {
            Change(i =>
            {
                if (!i.UpdateStatusList.Any(s => IsPending(s.Status)))
                {
                    i.Stage = UpdateTaskStage.Idle.ToString();
                }
            });
            _refreshUpdateList = true;
        }

        public bool NeedToRefreshUpdateList()
        {
            bool refresh = _refreshUpdateList;
            _refreshUpdateList = false;
            return refresh;
        }

        /// <summary>The packages of the task still to be done.</summary>
        public string[] GetTaskPendingUpdateList() => Read(i => i.UpdateStatusList.Where(s => IsPending(s.Status)).Select(s => s.PackageID).ToArray());

        public bool IsOnlyExistPendingDetectInstallPendingStatus()
        {
            return Read(i => i.UpdateStatusList.Length > 0 && i.UpdateStatusList.All(s => s.Status == UpdateTaskStatus.pendingdetectinstall.ToString()));
        }

        /// <summary>Whether an install of the task waits for a restart.</summary>
        public bool GetRebootNeeded() => Read(i => i.UpdateStatusList.Any(s => s.Status == UpdateTaskStatus.pendingreboot.ToString()));

        /// <summary>After a restart: the packages that waited for it are detected again (here: taken as installed).</summary>
        public void BeginToDetectInstall(detectInstallProgressDelegate progress)
        {
            IsDetectInstallFlag = true;
            try
            {
                var pending = Read(i => i.UpdateStatusList.Where(s => s.Status == UpdateTaskStatus.pendingreboot.ToString() ||
                                                                     s.Status == UpdateTaskStatus.pendingdetectinstall.ToString()).ToArray());
                for (int n = 0; n < pending.Length; n++)
                {
                    ChangeUpdateTaskStatus(pending[n].PackageID, UpdateTaskStatus.installed);
                    progress?.Invoke(100 * (n + 1) / pending.Length, true);
                }
                CheckAndNotify();
            }
            finally
            {
                IsDetectInstallFlag = false;
            }
        }

        /// <summary>Records in the history the packages the task installed before the restart.</summary>
        public void WriteHistoryAfterRestart()
        {
            foreach (var item in Read(i => i.UpdateStatusList.ToArray()).Where(s => s.Status == UpdateTaskStatus.installed.ToString()))
            {
                var update = new Update { Id = item.PackageID, InstallDate = DateTime.Now.Ticks };
                if (Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.SelectById(item.PackageID) == null)
                {
                    Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, UpdateStatus.INSTALL_SUCCESSFUL);
                }
            }
        }

        /// <summary>True until the first scheduled run has happened (remembered in the registry).</summary>
        public bool IsFirstTimeScheduler()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Tvsu.Environment.EnvironmentManager.PreferencesKey))
            {
                bool first = key.GetValue(FirstSchedulerValue) == null;
                if (first)
                {
                    key.SetValue(FirstSchedulerValue, "1");
                }
                return first;
            }
        }

        public void SetCheckForUpdatesResult(CheckForUpdatesResult result) => _checkForUpdatesResult = result;

        public CheckForUpdatesResult GetCheckForUpdatesResult() => _checkForUpdatesResult;

        public void SetCachedInstallPercent(int percent) => _cachedInstallPercent = percent;

        public int GetCachedInstallPercent() => _cachedInstallPercent;

        public void SetInstallTimeInXml(DateTime time) => Change(i => i.InstallTime = time.ToString("s"));

        public string GetInstallTime() => Read(i => i.InstallTime);

        public void SetInstallTimeInRegistry(DateTime time)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Tvsu.Environment.EnvironmentManager.PreferencesKey))
            {
                key.SetValue(InstallTimeValue, time.ToString("s"));
            }
        }

        /// <summary>The trigger of the task being set up (the agent's trigger kind).</summary>
        public static Enum triggerType { get; set; }

        /// <summary>The prefetch tasks waiting to install (in memory, in the order they came).</summary>
        public List<UpdateTask> updateTaskList { get; } = new List<UpdateTask>();

        public void AddUpdateTaskToPrefetchTaskList(object owner, UpdateTask task)
        {
            lock (_sync)
            {
                updateTaskList.Add(task);
            }
        }

        /// <summary>Adds the package to the current task, waiting for its download (once).</summary>
        public void AddUpdateTask(string packageId, bool save)
        {
            Change(i =>
            {
                if (!i.UpdateStatusList.Any(s => s.PackageID == packageId))
                {
                    i.UpdateStatusList = i.UpdateStatusList.Concat(new[] { new UpdateStatusItem { PackageID = packageId, Status = UpdateTaskStatus.WaitingDownload.ToString() } }).ToArray();
                }
            });
        }

        /// <summary>The saved updates (last search) with these ids, in the ids' order.</summary>
        public System.Threading.Tasks.Task<List<Update>> GetPackageListForDownloadByUpateIDList(string[] packageIds)
        {
            var updates = new Dictionary<string, Update>();
            var folders = new Dictionary<Update, string>();
            PluginDataBase.Instance.GetPluginDataBase(ref updates, ref folders);
            return System.Threading.Tasks.Task.FromResult((packageIds ?? new string[0]).Where(updates.ContainsKey).Select(id => updates[id]).ToList());
        }

        /// <summary>Forgets what the last installer ran (its name, result, whether it ran).</summary>
        public void ResetInstallerCmdArgs()
        {
            var env = Tvsu.Environment.EnvironmentManager.Instance;
            env.IsInstallerExecuted = false;
            env.InstallerName = string.Empty;
            env.InstallResultDesc = string.Empty;
        }

        /// <summary>Keeps a package's metric values for the event sent at the end of the run.</summary>
        public void CacheMetricData(string packageId, string downloadSize, string downloadTime, string success, string reason)
        {
            LogUtil.Logger.Info($"UpateTaskListDataBase: metric of {packageId}: size {downloadSize}, time {downloadTime}, success {success}, {reason}");
        }

        private static bool IsPending(string status)
        {
            return status == UpdateTaskStatus.WaitingDownload.ToString() || status == UpdateTaskStatus.WaitingInstall.ToString() ||
                   status == UpdateTaskStatus.pendinginstall.ToString() || status == UpdateTaskStatus.installing.ToString() ||
                   status == UpdateTaskStatus.pendingreboot.ToString() || status == UpdateTaskStatus.pendingdetectinstall.ToString();
        }

        private void New(UpdateTaskStage stage, uint sessionId, string appName, string launchMode)
        {
            Change(i =>
            {
                i.Stage = stage.ToString();
                i.SessionId = sessionId;
                i.AppName = appName;
                i.LaunchMode = launchMode;
                i.UpdateStatusList = new UpdateStatusItem[0];
            });
        }

        private T Read<T>(Func<UpateTaskListInfo, T> read)
        {
            lock (_sync)
            {
                return read(_info);
            }
        }

        private void Change(Action<UpateTaskListInfo> change)
        {
            lock (_sync)
            {
                change(_info);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, Tvt.Util.Serializer.Serialize(_info));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("UpateTaskListDataBase: can't save the task: " + ex.Message);
                }
            }
        }

        private static UpateTaskListInfo Load()
        {
            try
            {
                return File.Exists(FilePath) ? Tvt.Util.Serializer.Deserialize<UpateTaskListInfo>(File.ReadAllText(FilePath)) : null;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("UpateTaskListDataBase: can't read the task: " + ex.Message);
                return null;
            }
        }
    }
}
