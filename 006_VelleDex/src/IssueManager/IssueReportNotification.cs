/*
 * Receives issue-detected events, filters each reported issue, stores it in the issue database and
 * hands a notification for it to a UI callback. HandleAsync pulls the DetectionResult out of the
 * event metadata and starts ReportIssuesAsync on a background task. ReportIssuesAsync checks, in
 * order: initialization, the machine-fix capability, the registry enable setting, the
 * deduplication window, the notice policy for the issue's category and the system-update
 * capability. An issue that passes is stored, read back and queued. The queue is then drained, and
 * each notification is marked Notified and sent through the callback given to Initialize. The
 * queue and the deduplication map are shared across concurrent reports, so each is locked on
 * itself.
 */
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.ContractHandlers;
using VelleDex.Config;
using VelleDex.MetricsHelper;
using VelleDex.EventHandler;
using VelleDex.Database;
using CalmeZo.ContractHandlers;//User registard settings
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static VelleDex.EventHandler.EventCenter;
using VelleDex.Utility;

namespace VelleDex.IssueManager
{
    public class IssueReportNotification : IEventHandler<IssueNotifyEvent>
    {
        /// <summary>
        /// Guards creation of the singleton and the body of Initialize.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Volatile, so the unlocked null check in GetInstance sees a fully published instance.
        /// </summary>
        private static volatile IssueReportNotification? _instance;

        private PolicyManager? _policyManager;
        private IssueRepository? _issueRepository;
        /// <summary>
        /// Holds notifications between storage and dispatch. Several ReportIssuesAsync calls can
        /// run at once on thread-pool tasks, so every access locks on the queue itself.
        /// </summary>
        private readonly Queue<IssueNotification> _notificationQueue = new Queue<IssueNotification>();
        /// <summary>
        /// Set only by Initialize. Until it is true, ReportIssuesAsync logs an error and drops the
        /// report.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Supplied by Initialize. Its bool result tells SendNotificationAsync whether delivery
        /// succeeded.
        /// </summary>
        private Func<IssueNotification, Task<bool>> _sendNotificationCallback;
        private NoticePolicyRepository _noticepolicy_repo = NoticePolicyRepository.GetInstance();
        string _handlerId = "IssueReportNotification";
        /// <summary>
        /// Maps an "IssueId:IssueData" key to the UTC time the key was last accepted by
        /// IsDuplicateReport.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentlyReportedIssues = new();
        /// <summary>
        /// Repeats of the same key within 10 seconds are dropped.
        /// </summary>
        private readonly TimeSpan _deduplicationWindow = TimeSpan.FromSeconds(10);

        private IssueReportNotification()
        {
            _policyManager = PolicyManager.GetInstance();
            _issueRepository = IssueRepository.GetInstance();
        }

        /// <summary>
        /// Uses double-checked locking. The outer null test skips the lock once the instance
        /// exists, and the ??= inside the lock ensures that two racing callers create only one
        /// instance.
        /// </summary>
        public static IssueReportNotification GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    _instance ??= new IssueReportNotification();
                }
            }
            return _instance;
        }

        /// <summary>
        /// Must run before issues are reported. It stores the send callback, marks the handler
        /// ready and initializes the issue repository at the configured database path.
        /// </summary>
        public void Initialize(Func<IssueNotification, Task<bool>> sendNotificationCallback)
        {
            lock (_lockObject)
            {
                _sendNotificationCallback = sendNotificationCallback;
                _isInitialized = true;

                //init _issueRepository
                var databasePath = CommonConfig.DetermineDatabasePath();
                _issueRepository!.Initialize(databasePath, true);
                LogUtil.Logger.Info("Issue repository (database) initialized");

                LogUtil.Logger.Info("IssueReportNotification initialized");
            }
        }
        /// <summary>
        ///  报告问题，异步处理
        /// </summary>
        /// <param name="detectedresult"></param>
        /// <returns></returns>
        public async Task ReportIssuesAsync(DetectionResult detectedresult)
        {
            if (!_isInitialized)
            {
                LogUtil.Logger.Error("IssueReportNotification not initialized");
                return;
            }

            try
            {
                // Issues holds a single DetectedIssue. HandleAsync only schedules results whose
                // Issues is non-null.
                DetectedIssue issue = detectedresult.Issues!;

                LogUtil.Logger.Info("Reporting " + issue.IssueId + " detected issues to user");

                //设备不支持机器修复，忽略问题
                if (!CapabilityHelper.IsSupportMachineFix())
                {
                    // Without the capability, the report is dropped. The event is set to 0 and the
                    // enable registry value is written as "0". A failed write is only logged.
                    LogUtil.Logger.Info("The current user does not have the capability to use the Evritra Machine Fix System");
                    VantageEventHelper.SetEvent(0);
                    try
                    {
                        RegController.SetRegStringInSys(UserContractConstants.Get.MFSettingRegKey, UserContractConstants.Get.MFEnableSettingName, "0");
                    }
                    catch
                    {
                        LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                    }
                    return;
                }

                #region UserSetting
                //用户关闭MF了，忽略问题
                var enableSetting = 0;
                // Any read or parse failure leaves enableSetting at 0, which counts as disabled.
                // For example, "1" passes, "0" returns, and "abc" throws in int.Parse, leaving 0,
                // so the report is dropped.
                try
                {
                    var enableSettingsssss = RegController.GetRegValueInSys(UserContractConstants.Get.MFSettingRegKey, UserContractConstants.Get.MFEnableSettingName);
                    enableSetting = int.Parse(enableSettingsssss);
                }
                catch
                {
                    LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                }
                if (enableSetting == 0)
                {
                    LogUtil.Logger.Info("MFEnableSetting is disabled, ignore the issue");
                    return;
                }


                //Duplicate issue reported, ignore another
                if (IsDuplicateReport(issue))
                {
                    // The key is recorded during this check, before the policy checks below. An
                    // identical report within the window is therefore dropped even if the first
                    // one was later filtered out.
                    LogUtil.Logger.Info($"Duplicate issue {issue.IssueId} reported within deduplication window, ignoring.");
                    return;
                }

                //应用/服务问题，检查通知策略
                if (!IssueConstants.IsSystemIssue(issue.IssueId) && !IssueConstants.IsDeviceIssue(issue.IssueId))
                {
                    // Issues that are neither system nor device issues fall under the Applications
                    // category. A missing policy (null) lets the issue through; only NotifyLevel 0
                    // blocks it.
                    var policy = _noticepolicy_repo.Get(ContractConstants.NoticeCategory_Applications, ContractConstants.GenericNoticeItemName);
                    if (policy != null && policy.NotifyLevel == 0)
                    {
                        LogUtil.Logger.Info($"Event '{issue.IssueId}' for app is disabled in notice policy. Skipping processing.");
                        return;
                    }
                }

                //系统问题，检查通知策略
                if (IssueConstants.IsSystemIssue(issue.IssueId))
                {
                    // System issues are checked against the Services category policy.
                    var policy = _noticepolicy_repo.Get(ContractConstants.NoticeCategory_Services, ContractConstants.GenericNoticeItemName);
                    if (policy != null && policy.NotifyLevel == 0)
                    {
                        LogUtil.Logger.Info($"Event '{issue.IssueId}' for system is disabled in notice policy. Skipping processing.");
                        return;
                    }
                }

                //设备/驱动问题，检查通知策略
                if (IssueConstants.IsDeviceIssue(issue.IssueId))
                {
                    // Device issues are checked against the Drivers category policy. An id that
                    // counts as both system and device must pass both policies.
                    var policy = _noticepolicy_repo.Get(ContractConstants.NoticeCategory_Drivers, ContractConstants.GenericNoticeItemName);
                    if (policy != null && policy.NotifyLevel == 0)
                    {
                        LogUtil.Logger.Info($"Event '{issue.IssueId}' for device is disabled in notice policy. Skipping processing.");
                        return;
                    }
                }

                //如果是需要驱动更新的问题，但是平台不支持驱动更新，忽略问题
                if (IssueConstants.IsNeedUpdateDriverIssue(issue.IssueId)
                    && !CapabilityHelper.IsSupportSystemUpdate())
                {
                    // Issues that need a driver update also require the platform's system-update
                    // capability.
                    LogUtil.Logger.Info($"Device doesn't support System Update, skip the device issue '{issue.IssueId}'");
                    return;
                }
                #endregion

                // 1. 先将问题存入数据库
                try
                {
                    // The record gets a new GUID NotificationId, which becomes the key for later
                    // status updates.
                    var issueInfo = CreateIssueInformationFromDetectedIssue(detectedresult);

                    LogUtil.Logger.Info($"Storing issue {issue.IssueId} to database...");

                    // 尝试存储问题
                    var recordId = await _issueRepository!.AddIssueAsync(issueInfo);
                    // A null or empty record id means storage failed, so nothing is queued for
                    // this issue.
                    if (string.IsNullOrEmpty(recordId))
                    {
                        LogUtil.Logger.Error($"Failed to store issue {issue.IssueId} in database");
                        return;
                    }

                    // 从数据库中获取刚保存的问题，以获取所有生成的字段
                    var storedIssueInfo = await _issueRepository.GetIssueAsync(recordId);
                    // The stored record is read back so the notification carries the
                    // NotificationId exactly as the database holds it.
                    if (storedIssueInfo == null)
                    {
                        LogUtil.Logger.Error($"Failed to retrieve issue {issue.IssueId} from database after insertion");
                        return;
                    }

                    LogUtil.Logger.Info($"Issue {issue.IssueId} stored successfully. NotificationId: {storedIssueInfo.NotificationId}");

                    // 2. 从数据库中读取的数据创建通知，不重新生成任何ID
                    var notification = CreateNotificationFromStoredIssue(issue, storedIssueInfo);
                    
                    // 3. 将通知加入队列准备发送
                    lock (_notificationQueue)
                    {
                        // Enqueued under the queue lock, because concurrent reports share the
                        // queue.
                        _notificationQueue.Enqueue(notification);
                    }

                    LogUtil.Logger.Info($"Queued notification for issue: {issue.IssueId}, NotificationId: {notification.NotificationId}");
                }
                catch (Exception ex)
                {
                    // A storage error is logged and swallowed. The queue is still drained
                    // afterwards, so notifications queued by earlier reports are still sent.
                    LogUtil.Logger.Error($"Error processing issue {issue?.IssueId}: {ex.Message}");
                }

                // 处理队列中的通知
                SendQueuedNotificationsAsync();
            }
            catch (Exception ex)
            {
                // Catches failures in the filtering steps so they never escape the background task
                // started by HandleAsync.
                LogUtil.Logger.Error($"Error reporting issues: {ex.Message}");
            }
        }

        /// <summary>
        /// 从检测到的问题创建问题信息
        /// </summary>
        private IssueInformation CreateIssueInformationFromDetectedIssue(DetectionResult result)
        {
            // Reads the fix options from the issue's repair policy. A missing policy gives null,
            // and the issue stays Detected.
            List<string>? options = _policyManager!.GetRepairPolicy(result.Issues.IssueId)?.FixOptions;

            var issueStatus = IssueStatus.Detected;
            // Only a list whose one entry is "User-dependent" gives UserDependent. For example,
            // ["User-dependent", "Reboot"] stays Detected.
            if (options != null && options.Count == 1 && options[0] == "User-dependent")
            {
                issueStatus = IssueStatus.UserDependent;
            }

            // UserChoice follows the status: Detected gives "Not Handled" and UserDependent gives
            // "User-dependent". Severity is fixed at "Low". CreatedTime is the scan time and
            // UpdatedTime is the report time.
            var issueInfo = new IssueInformation
            {
                NotificationId = Guid.NewGuid().ToString(),
                IssueId = result.Issues.IssueId,
                IssueData = result.Issues.IssueData,
                DeviceType = IssueConstants.GetDeviceTypeFromModuleName(result.ModuleName),
                Severity = "Low",
                CreatedTime = result.ScanTime,
                UpdatedTime = result.ReportTime,
                Status = (int)issueStatus,
                UserChoice = ((int)issueStatus == (int)IssueStatus.Detected) ? "Not Handled" : "User-dependent"
            };

            return issueInfo;
        }
        /// <summary>
        /// 通知RootCause Service事件
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        public async Task HandleAsync(IssueNotifyEvent eventData)
        {
            // Returns without awaiting the report. ReportIssuesAsync runs on Task.Run, so event
            // dispatch isn't held up by database work, and it catches its own exceptions.
            try
            {
                // 开启后台异步处理工作
                LogUtil.Logger.Info($"IssueReportNotification handling event: {eventData.EventName}");

                // The event needs a "DetectionResult" metadata entry of type DetectionResult. Any
                // other type makes the as-cast yield null, and the event is ignored.
                if (eventData.Metadata != null && eventData.Metadata.ContainsKey("DetectionResult"))
                {
                // 检测结果
                var result = eventData.Metadata["DetectionResult"] as DetectionResult;

                if (result != null && result.Issues != null)
                    {
                        // 上报问题
                        _ = Task.Run(() => ReportIssuesAsync(result));
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error handling event: {ex.Message}");
            }
        }
        /// <summary>
        /// 创建通知对象（与数据库存储的字段保持一致）
        /// </summary>
        private IssueNotification CreateNotificationFromStoredIssue(DetectedIssue issue, IssueInformation storedIssueInfo)
        {
            var repairPolicy = _policyManager!.GetRepairPolicy(issue.IssueId);
            // NotificationId comes from the stored record, so the status update in
            // SendQueuedNotificationsAsync targets the same row. IssueId and IssueData come from
            // the detected issue.
            var notification = new IssueNotification
            {
                // 使用从数据库返回的关键字段
                NotificationId = storedIssueInfo.NotificationId,
                IssueId = issue.IssueId,
                IssueData = issue.IssueData
            };
            return notification;
        }

        /// <summary>
        /// Empties the whole queue into a local list under the lock, then sends outside the lock.
        /// Each notification gets its own fire-and-forget task, so the method returns as soon as
        /// the tasks are scheduled.
        /// </summary>
        private void SendQueuedNotificationsAsync()
        {
            List<IssueNotification> notificationsToSend = new List<IssueNotification>();

            lock (_notificationQueue)
            {
                // 获取队列中所有通知
                while (_notificationQueue.Count > 0)
                {
                    notificationsToSend.Add(_notificationQueue.Dequeue());
                }
            }

            foreach (var notification in notificationsToSend)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The status is set to Notified before the callback runs. The record
                        // therefore reads Notified even when the callback returns false or throws.
                        await _issueRepository!.UpdateIssueStatusAsync(
                                               notification.NotificationId,
                                               IssueStatus.Notified,
                                               null);

                        //CALL UI
                        var success = await SendNotificationAsync(notification);

                        if (success)
                        {
                            LogUtil.Logger.Info($"Notification sent for issue: {notification.IssueId}");
                        }
                        else
                        {
                            LogUtil.Logger.Warn($"Failed to send notification for issue: {notification.IssueId}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"Error processing notification for issue {notification.IssueId}: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Returns false when no callback is set or the callback throws. Exceptions never propagate
        /// to the sending task.
        /// </summary>
        private async Task<bool> SendNotificationAsync(IssueNotification notification)
        {
            try
            {
                if (_sendNotificationCallback == null)
                {
                    LogUtil.Logger.Error("Send notification callback not set");
                    return false;
                }

                LogUtil.Logger.Debug($"Sending notification: {notification.NotificationId} for issue {notification.IssueId}");
                var success = await _sendNotificationCallback(notification);
                if (success)
                {
                    LogUtil.Logger.Info($"Notification {notification.NotificationId} sent successfully");
                }
                else
                {
                    LogUtil.Logger.Warn($"Notification {notification.NotificationId} send returned false");
                }

                return success;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error sending notification: {ex.Message}");
                return false;
            }
        }
        private bool IsDuplicateReport(DetectedIssue issue) // Deduplicate by issue ID + issue data
        {
            // The key joins id and data. The same id with different data, such as "X:a" and "X:b",
            // counts as distinct.
            var compositeKey = $"{issue.IssueId}:{issue.IssueData}";
            var now = DateTime.UtcNow;
            
            lock (_recentlyReportedIssues)
            {
                // Clean up old entries
                var keysToRemove = new List<string>();
                // Prunes entries older than the window or with a future timestamp before looking
                // up the key, so the map only holds recent keys.
                foreach (var kvp in _recentlyReportedIssues)
                {
                    var elapsed = now - kvp.Value;
                    // Negative elapsed means the entry is from the future (clock went backwards)
                    // Also remove entries older than deduplication window
                    if (elapsed < TimeSpan.Zero || elapsed > _deduplicationWindow)
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    _recentlyReportedIssues.Remove(key);
                }

                // Example: a key accepted at t=0 is stored. The same key at t=4s gives elapsed 4 <
                // 10, so it is a duplicate, and the stored time isn't refreshed. At t=12s pruning
                // removes the key, so the report is accepted and stored again.
                if (_recentlyReportedIssues.TryGetValue(compositeKey, out var lastReportTime))
                {
                    var elapsed = now - lastReportTime;
                    if (elapsed < _deduplicationWindow)
                    {
                        return true; // Duplicate report, skip
                    }
                }

                _recentlyReportedIssues[compositeKey] = now;
                return false; // Not a duplicate
            }
        }
        /// <summary>
        /// 实现IEventHandler<T>接口
        /// </summary>
        public int Priority => 2;
        public string HandlerId => _handlerId;

        /// <summary>
        /// 获取当前通知队列中的数量
        /// </summary>
        public int GetPendingNotificationCount()
        {
            // Counts notifications queued but not yet drained by SendQueuedNotificationsAsync.
            lock (_notificationQueue)
            {
                return _notificationQueue.Count;
            }
        }

        /// <summary>
        /// 检查是否已初始化
        /// </summary>
        public bool IsInitialized => _isInitialized;
    }
}
