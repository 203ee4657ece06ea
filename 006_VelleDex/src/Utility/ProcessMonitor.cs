/*
 * Watches Windows process starts and exits through two WMI event subscriptions. It raises
 * OnProcessStarted or OnProcessStopped with AppInformation JSON, but only for names in a lowercase
 * target list. UpdateTargetProcessNameList can replace that list at any time while the WMI
 * handlers run on other threads, so reads and writes share one lock. Start events are also gated
 * by the generic application notice policy, and a disabled policy cancels all pending detections
 * instead. StartMonitoring must run before any events arrive, and StopMonitoring stops and
 * disposes both watchers.
 */
using VelleDex.ContractHandlers;
using VelleDex.Database;
using VelleDex.IssueManager;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;

namespace VelleDex.Utility
{
    /// <summary>
    /// Process Monitoring Utility Class
    /// </summary>
    public class ProcessMonitor
    {
        private ManagementEventWatcher _processCreatedWatcher;
        private ManagementEventWatcher _processDeletedWatcher;
        /// <summary>
        /// Names are stored trimmed and lowercased, e.g. " Notepad.EXE " becomes "notepad.exe",
        /// matching the lowercased Name from WMI.
        /// </summary>
        private readonly List<string> _targetProcessNameList = new List<string>();
        private readonly object _listLock = new object();

        /// <summary>
        /// Triggered upon process startup.
        /// </summary>
        public event Action<string> OnProcessStarted;
        public event Action<string> OnProcessStopped;

        public ProcessMonitor()
        {
            // Not running as administrator only produces a log entry; construction continues
            // either way.
            if (!IsRunAsAdmin())
            {
                LogUtil.Logger.Info("Warning: WMI monitoring may require administrator privileges to work reliably.");
            }
        }

        public void UpdateTargetProcessNameList(IEnumerable<string> names)
        {
            lock (_listLock)
            {
                // The list is cleared before the null check, so passing null empties the filter
                // and no process matches afterwards.
                _targetProcessNameList.Clear();
                if (names == null)
                {
                    return;
                }
                foreach (var n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    _targetProcessNameList.Add(n.Trim().ToLower());
                }
            }
        }

        /// <summary>
        /// Start process monitoring.
        /// </summary>
        public void StartMonitoring()
        {
            try
            {
                // The 100 ms TimeSpan is the WQL WITHIN polling interval, so WMI checks for new
                // Win32_Process instances about ten times a second.
                WqlEventQuery createInstanceQuery = new WqlEventQuery("__InstanceCreationEvent",
                    new TimeSpan(0, 0, 0, 0, 100), "TargetInstance ISA 'Win32_Process'");
                _processCreatedWatcher = new ManagementEventWatcher(createInstanceQuery);
                _processCreatedWatcher.EventArrived += ProcessCreatedWatcher_EventArrived;
                _processCreatedWatcher.Start();

                WqlEventQuery deleteInstanceQuery = new WqlEventQuery("__InstanceDeletionEvent",
                    new TimeSpan(0, 0, 0, 0, 100), "TargetInstance ISA 'Win32_Process'");
                _processDeletedWatcher = new ManagementEventWatcher(deleteInstanceQuery);
                _processDeletedWatcher.EventArrived += ProcessDeletedWatcher_EventArrived;
                _processDeletedWatcher.Start();

                LogUtil.Logger.Info($"Started monitoring processes. Target filter count: {_targetProcessNameList.Count}");
            }
            catch (Exception ex)
            {
                // If either watcher fails to start, the error is only logged; a creation watcher
                // already started stays running.
                LogUtil.Logger.Info("Failed to start WMI monitoring: " + ex.Message);
            }
        }

        /// <summary>
        /// Halt process monitoring
        /// </summary>
        public void StopMonitoring()
        {
            // The null checks let this run before StartMonitoring or twice. Each watcher is
            // stopped before it is disposed and its field cleared.
            if (_processCreatedWatcher != null)
            {
                _processCreatedWatcher.Stop();
                _processCreatedWatcher.Dispose();
                _processCreatedWatcher = null;
            }

            if (_processDeletedWatcher != null)
            {
                _processDeletedWatcher.Stop();
                _processDeletedWatcher.Dispose();
                _processDeletedWatcher = null;
            }

            LogUtil.Logger.Info($"Stopped monitoring. Target filter count: {_targetProcessNameList.Count}");
        }

        private void ProcessCreatedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Check if the APP notification is enabled for Generic notice item
                try
                {
                    var noticePolicyRepo = NoticePolicyRepository.GetInstance();
                    var genericPolicy = noticePolicyRepo.Get(ContractConstants.NoticeCategory_Applications, ContractConstants.GenericNoticeItemName);
                    // NotifyLevel 0 counts as disabled; a missing policy record (null) lets
                    // processing continue.
                    if (genericPolicy != null && genericPolicy.NotifyLevel == 0)
                    {
                        LogUtil.Logger.Info("Event application is disabled in notice policy. Skipping processing.");

                        // Cancel any pending detections since notifications are disabled
                        IssueDetectManager.GetInstance().CancelAllDetections();
                        return;
                    }
                }
                catch (Exception policyEx)
                {
                    LogUtil.Logger.Warn($"Failed to check notice policy: {policyEx.Message}");
                    // Continue processing even if policy check fails
                }

                // TargetInstance is the Win32_Process snapshot carried by the event; anything else
                // is ignored.
                if (e.NewEvent["TargetInstance"] is not ManagementBaseObject managementBaseObject)
                {
                    return;
                }
                string processName = managementBaseObject["Name"]?.ToString()?.ToLower() ?? string.Empty;
                string processId = managementBaseObject["ProcessId"]?.ToString() ?? string.Empty;
                // An event without a name or process ID cannot be matched or reported, so it is
                // dropped.
                if (processName == string.Empty || processId == string.Empty)
                {
                    return;
                }

                // Only the lookup runs under the lock, so the event is raised outside it and a
                // slow handler cannot block list updates.
                bool inList = false;
                lock (_listLock)
                {
                    inList = _targetProcessNameList.Contains(processName);
                }

                if (inList)
                {
                    LogUtil.Logger.Info($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Process start event: {processName}");
                    // AppName comes from the original WMI name, and Replace is case-sensitive, so
                    // "App.exe" gives "App" while "App.EXE" keeps its suffix.
                    AppInformation appinfo = new AppInformation
                    {
                        AppExeName = processName,
                        ProcessId = processId,
                        AppName = managementBaseObject["Name"]?.ToString().Replace(".exe", "")
                    };

                    OnProcessStarted?.Invoke(appinfo.ToJson());
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Error parsing process creation event: " + ex.Message);
            }
        }

        private void ProcessDeletedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // No policy check is made here, so exit events are raised even while start events
                // are suppressed. An empty name never matches, because the list holds no blank
                // entries.
                if (e.NewEvent["TargetInstance"] is not ManagementBaseObject managementBaseObject)
                {
                    return;
                }
                string processName = managementBaseObject["Name"]?.ToString()?.ToLower() ?? string.Empty;
                string processId = managementBaseObject["ProcessId"]?.ToString() ?? string.Empty;
                bool inList = false;
                lock (_listLock)
                {
                    inList = _targetProcessNameList.Contains(processName);
                }

                if (inList)
                {
                    LogUtil.Logger.Info($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Process exit event: {processName}");
                    AppInformation appinfo = new AppInformation
                    {
                        AppExeName = processName,
                        ProcessId = processId,
                        AppName = processName.Replace(".exe", "")
                    };
                    OnProcessStopped?.Invoke(appinfo.ToJson());
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Error parsing process deletion event: " + ex.Message);
            }
        }

        /// <summary>
        /// Check whether the operations have been carried out using administrative privileges.
        /// </summary>
        private bool IsRunAsAdmin()
        {
            try
            {
                // Any failure reading the token or role counts as not being an administrator.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
