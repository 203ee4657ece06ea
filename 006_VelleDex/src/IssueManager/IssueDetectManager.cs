/*
 * Decides which scan policy an event triggers, starts one tracked detection per module of that
 * policy on the thread pool, and lets later events either skip modules already running or cancel
 * them. Initialize must run first: it loads the modules and sets the flag that
 * DetectIssuesAndNotify checks before doing anything. Running work is recorded in an
 * IssueTrackManager, keyed by the event's AppExeName metadata value when present and by event name
 * otherwise. In this manager every add, lookup and removal on that tracker happens under
 * _issueTrackManagerLock. Auto-start and manual scans only dispatch synthetic Startup events
 * through the event center.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelleDex.EventHandler;
using Microsoft.Win32;
using Evritra.VantageService.Utilities;
using VelleDex.Config;
using VelleDex.ContractHandlers;
using VelleDex.MetricsHelper;
using VelleDex.Utility;

namespace VelleDex.IssueManager
{
    public class IssueDetectManager
    {
        private static volatile IssueDetectManager _instance;
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Guards every use of _issueTrackManager in this class. It is separate from _lockObject,
        /// which guards only singleton creation and Initialize.
        /// </summary>
        private static readonly object _issueTrackManagerLock = new object();
        private IssueTrackManager _issueTrackManager=new IssueTrackManager();
        private PolicyManager _policyManager;
        private AppDeviceManager _appDeviceManager;
        private  DetectModuleManager _modulemanager;
        /// <summary>
        /// Set only by Initialize; until then DetectIssuesAndNotify logs an error and returns
        /// without scanning.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Assigned in Initialize, so OnAutoStartDetect and OnManulScanDetect need Initialize to
        /// have run before their dispatch tasks use it.
        /// </summary>
        private EventCenter _eventCenter;

        private IssueDetectManager()
        {
            _policyManager = PolicyManager.GetInstance();
            _appDeviceManager = new AppDeviceManager(null);

        }

        public static IssueDetectManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new IssueDetectManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Holds _lockObject so concurrent callers run one at a time. Calling it again calls
        /// LoadAllModules again with the new path and leaves the flag set.
        /// </summary>
        public void Initialize(string modulesPath)
        {
            lock (_lockObject)
            {

                _eventCenter = EventCenter.GetInstance();
                _modulemanager = DetectModuleManager.GetInstance();
                _modulemanager.LoadAllModules(modulesPath);
                _isInitialized = true;
                LogUtil.Logger.Info("IssueDetectManager initialized with modules path: " + modulesPath);
            }
        }

        /// <summary>
        /// Returns at once. For each auto-start policy it dispatches one Startup event per listed
        /// event source. The outer task walks the policies and each dispatch gets its own task, so
        /// a slow dispatch does not hold up later sources.
        /// </summary>
        public void OnAutoStartDetect()
        {
            // 后台线程执行检测
            var autoStartPolicy = _policyManager.GetAllAutostartPolicies();
            if (autoStartPolicy != null)
            {
                _ = Task.Run(async () =>
                {
                    foreach (var policy in autoStartPolicy)
                    {

                        LogUtil.Logger.Info("Auto-starting detection for policy: " + policy.PolicyName);
                        foreach (var eventSource in policy.EventSources)
                        {
                            // EventName is the policy's event source, which is the value
                            // DetectIssuesAndNotify later matches with IsTriggeredBy.
                            var autoStartEvent = new SystemEvent
                            {
                                EventId = Guid.NewGuid().ToString(),
                                EventName = eventSource,
                                EventType = EventType.Startup,
                                Priority = 2,
                                Timestamp = DateTime.Now
                            };

                            _ = Task.Run(async () =>
                            {
                                await _eventCenter.DispatchAsync(autoStartEvent);
                            });
                        }

                    }

                });
            }
        }

        /// <summary>
        /// Dispatches a single Startup event named Manual without waiting, so only policies
        /// triggered by an event source called Manual react to it.
        /// </summary>
        public void OnManulScanDetect()
        {
            // 后台线程执行手动检测
            _ = Task.Run(async () =>
            {
                    var autoStartEvent = new SystemEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        EventName = "Manual",
                        EventType = EventType.Startup,
                        Priority = 2,
                        Timestamp = DateTime.Now
                    };
                    _ = Task.Run(async () =>
                    {
                        await _eventCenter.DispatchAsync(autoStartEvent);
                    });
            });
        }

        /// <summary>
        /// Runs synchronously up to the point where module tasks are queued, then returns without
        /// waiting for them. The steps are: pick the first enabled triggered policy that passes the
        /// interval and app-device checks, take its cancel rule, then decide under the tracking
        /// lock whether to cancel, skip or start modules. Finally each newly registered module is
        /// launched on the thread pool. Any exception before that launch is logged and swallowed.
        /// </summary>
        public void DetectIssuesAndNotify(EventBase eventData)
        {
            List<DetectedIssue> allIssues = new List<DetectedIssue>();
            if (!_isInitialized)
            {
                LogUtil.Logger.Error("IssueDetectManager not initialized");
                return;
            }

            try
            {
                LogUtil.Logger.Info("Starting issue detection for event: " + eventData.EventName);
                //轮询策略
                var eventSource = eventData.EventName;
                var allpolicies = _policyManager.GetAllScanPolicies();
                List<ScanPolicy> targetpolicies =new List<ScanPolicy>();

                // Policies are tried in the order GetAllScanPolicies returns them. The break at
                // the end of the loop body stops after the first policy that passes every check,
                // so targetpolicies never holds more than one policy.
                foreach (var policy in allpolicies)
                {
                    if (policy.IsEnabled && policy.IsTriggeredBy(eventSource))
                    {
                        // Throttling: the last run time is stored per policy in the registry under
                        // LastScan_ plus the policy name. Example: with ScanInterval 600 and a
                        // last scan 300 seconds ago, 300 < 600, so this policy is skipped and the
                        // next one is tried. After 700 seconds the stored time is overwritten with
                        // now and the policy continues.
                        if (policy.ScanInterval > 0)
                        {
                            //dataname格式为"LastScan_" + policy.PolicyName
                            var dataname = string.Format("LastScan_" + policy.PolicyName);
                            try
                            {
                                var tempconverttime = (string)Registry.GetValue(ContractConstants.Get.MFScanRegPath, dataname, "0");
                                var scanTimeSpan = DateTime.Now.Subtract(Convert.ToDateTime(tempconverttime));
                                if (scanTimeSpan.TotalSeconds < policy.ScanInterval)
                                {
                                    LogUtil.Logger.Info($"Skipping policy {policy.PolicyName} due to scan interval. Last scan at {tempconverttime}");
                                    continue; // 跳过此策略
                                }
                                else
                                {
                                    //update LastScan_ time
                                    Registry.SetValue(ContractConstants.Get.MFScanRegPath, dataname, DateTime.Now.ToString());
                                }
                            }
                            catch
                            {
                                // If the read, parse or write in the try throws, the current time
                                // is stored and the policy is not skipped.
                                LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                                Registry.SetValue(ContractConstants.Get.MFScanRegPath, dataname, DateTime.Now.ToString());
                            }
                        }
                        
                        //AppLaunch support skip by AppName

                        if (eventData.Metadata != null && eventData.Metadata.ContainsKey("AppExeName"))
                        {
                            // Only events that carry AppExeName reach this check. The policy is
                            // kept only if the app maps to a device whose module the policy
                            // detects. A null device list means the app is not mapped, and the
                            // policy is skipped.
                            var appname = eventData.Metadata["AppExeName"].ToString();
                            List<string> relateddevices = _appDeviceManager.GetRelatedDevicesByApp(appname);
                            if (relateddevices == null)
                            {
                                LogUtil.Logger.Info($"Event AppExeName {appname} does not match policy {policy.PolicyName} AppList. Skipping policy.");
                                continue; // 跳过此策略
                            }
                            else
                            {
                                LogUtil.Logger.Info($"Event AppExeName {appname} matches policy {policy.PolicyName} for device {relateddevices.Count}.");

                                bool devicecheck = false;

                                // Device names map to module names: Camera to CameraModule, and
                                // Mic or Speaker to AudioModule. Any other device leaves the name
                                // empty. Example: devices [Mic] with DetectModules containing
                                // AudioModule sets devicecheck and keeps the policy.
                                foreach(var device in relateddevices)
                                {
                                    //Camera Mic
                                    string modulename = "";
                                    if(device=="Camera")
                                    {
                                        modulename = "CameraModule";
                                    }else if(device =="Mic" || device =="Speaker")
                                    {
                                        modulename = "AudioModule";
                                    }

                                    if (policy.DetectModules.Contains(modulename))
                                    {
                                        devicecheck = true;
                                        break;
                                    }
                                }

                                if(!devicecheck)
                                {
                                    LogUtil.Logger.Info($"Event AppExeName {appname} related devices do not match policy {policy.PolicyName} DeviceList. Skipping policy.");
                                    continue;
                                }
                            }
                        }


                        targetpolicies.Add(policy);
                        LogUtil.Logger.Info("Found applicable policy: " + policy.PolicyName);
                        LogUtil.Logger.Info("  Triggering modules: " + string.Join(", ", policy.DetectModules));

                        break;
                    }
                }
                
                // Also reached when every triggered policy was skipped by the interval or device
                // checks.
                if (targetpolicies.Count == 0 )
                {
                    LogUtil.Logger.Info("No applicable policies found for event source: " + eventSource);
                    return;
                }

                //获取cancelrule，取第一个非空的
                CancelRule cancelRule = null;
                // The first non-null CancelRule among the target policies drives the cancel and
                // duplicate handling below.
                foreach(var pl in targetpolicies)
                {
                    if(pl.CancelRule!=null)
                    {
                        cancelRule = pl.CancelRule;
                        break;
                    }
                }

                // Maps each module name to the new IssueTrackHandler that will run it. Values are
                // stored as object and cast back when launching.
                Dictionary<string, object> modulestaskdict = new Dictionary<string, object>();
                
                //add reinput logic for disable/enable or cancel event
                lock (_issueTrackManagerLock)
                {
                    // Get list of modules that are already being scanned
                    List<string> alreadyScanningModules = new List<string>();
                    
                        // 确定需要触发的模块列表
                        if (cancelRule == null)
                        {
                            LogUtil.Logger.Info("No cancel rule defined in policy.");
                            // Without a cancel rule, handlers already registered under the same
                            // AppExeName or event name mark their modules as running, so those
                            // modules are not started again.
                            var existingHandlerList = _issueTrackManager.Find(eventData);
                            if (existingHandlerList != null && existingHandlerList.Count > 0)
                            {
                                foreach (var issuetrackhandler in existingHandlerList)
                                {
                                    LogUtil.Logger.Info($"Existing detection in progress for module: {issuetrackhandler.GetModuleName()}");
                                    alreadyScanningModules.Add(issuetrackhandler.GetModuleName());
                                }

                                LogUtil.Logger.Info($"Detection already in progress for event: {eventData.EventName}.");
                            }
                        }
                        else
                        {

                            //查找是否在执行任务
                            var findHandlerList = _issueTrackManager.FindWithCondition(eventData, cancelRule.MatchCondition);
                            // FindWithCondition looks up the metadata value named by
                            // MatchCondition in the app-name table. When that key is absent, it
                            // falls back to the event-name table.
                            if (findHandlerList != null && findHandlerList.Count > 0)
                            {
                                //判断是否为cancnel event
                                if(cancelRule.CancelEventSource == eventData.EventName)
                                {
                                    //判断事件类型，如果是appexit需要检查进程是否已退出
                                    bool needcancel = true;
                                //判断名称是否存在
                                if (eventData.Metadata.TryGetValue(cancelRule.MatchCondition, out var matchvalueobj))
                                    {
                                        var matchvaluestring = matchvalueobj?.ToString();
                                        // A cancel event stops the matching work unless it is
                                        // AppExit and ProcessUtility reports that a process with
                                        // the matched name still exists. In both cases the method
                                        // returns below without starting scans.
                                        if (eventData.EventName == "AppExit")
                                        {
                                        //检查进程是否已退出
                                        if (ProcessUtility.IsProcessExists(matchvaluestring))
                                            {
                                                needcancel =false;
                                                LogUtil.Logger.Info($"Cancelling detection for event: Still has process running.");
                                            }
                                        }
                                    }
                                    if(needcancel)
                                    {
                                    LogUtil.Logger.Info($"Cancelling detection for event: {eventData.EventName} based on cancel rule.");
                                    foreach(var issuetrackhandler in findHandlerList)
                                    {
                                        LogUtil.Logger.Info($"IssueDetectManager: Cancelling detection for event: {eventData.EventName} based on cancel rule.");
                                        issuetrackhandler.CancelDetection();
                                    }
                                    }
                                    // Cancel events never start new detection, whether or not
                                    // anything was cancelled.
                                    return;
                                }

                                // A non-cancel event that matches running work only adds the
                                // running modules to the skip list. The policy's other modules
                                // still start.
                                foreach (var issuetrackhandler in findHandlerList)
                                {
                                    LogUtil.Logger.Info($"Existing detection in progress for module: {issuetrackhandler.GetModuleName()}");
                                    alreadyScanningModules.Add(issuetrackhandler.GetModuleName());
                                }
          
                                LogUtil.Logger.Info($"Detection already in progress for event: {eventData.EventName}. EventID: {eventData.EventId}");
                            }
                            else
                            {
                                //cancel event 并且搜不到已存在的任务，跳过cancel event.
                                if(cancelRule.CancelEventSource == eventData.EventName)
                                {
                                    // A cancel event with nothing to cancel does nothing.
                                    LogUtil.Logger.Info("Skip cancel event trigger.");
                                    return;
                                }
                            } 

                        }

                        // Each module not already running gets a new handler registered with the
                        // track manager before its task starts, so events arriving in the meantime
                        // see it as in progress.
                        foreach (var policy in targetpolicies)
                        {
                            foreach (var moduleName in policy.DetectModules)
                            {
                                // Check if this module is already being scanned
                                if (alreadyScanningModules.Contains(moduleName))
                                {
                                    LogUtil.Logger.Info($"Module {moduleName} is already being scanned. Skipping duplicate scan.");
                                    continue;
                                }
                                IssueTrackHandler issuereporthandler = new IssueTrackHandler(moduleName, eventData);
                                // Monitor locks are re-entrant, so taking _issueTrackManagerLock
                                // again on this thread does not block.
                                lock (_issueTrackManagerLock)
                                {
                                    _issueTrackManager.Add(eventData, issuereporthandler);
                                }
                                modulestaskdict.Add(moduleName, issuereporthandler);
                            }
                        }
                }

                // Generate Metrics session ID once for all modules in this detection cycle
                // All modules in the same detection cycle should share the same session ID
                var metricsAppSessionId = Guid.NewGuid().ToString();
                
                // 并行处理多个模块的检测
                foreach(var item in modulestaskdict)
                {
                    // Each module runs in its own discarded task. On completion it only logs,
                    // unregisters its handler and records metrics.
                    string moduleName = item.Key;
                    IssueTrackHandler issuereporthandler=(IssueTrackHandler)item.Value;
                    // Set the same Metrics session ID for all modules in this detection cycle
                    issuereporthandler.SetMetricsSessionId(metricsAppSessionId);
                    LogUtil.Logger.Info("Queuing module for parallel detection: " + item.Key);
                    // 在线程池中并行执行模块检测
                    _ = Task.Run(async () =>
                    {
                        LogUtil.Logger.Info("IssueDetectManager: Start detect. EventName: " + eventData.EventName + " ModuleName " + moduleName);
                        var moduleResult = await ExecuteDetectionModuleAsync(moduleName,issuereporthandler);
                        
                        LogUtil.Logger.Info($"IssueDetectManager: moduleResult=[{moduleResult.ModuleName},{moduleResult.Success},{moduleResult.issuecount},{moduleResult.Issues}]");

                        // 记录结果
                        lock (_issueTrackManagerLock)
                        {
                            // Unregistering here lets a later event for the same app or event name
                            // start this module again.
                            _issueTrackManager.RemoveHandler(eventData, issuereporthandler);
                        }

                        LogUtil.Logger.Info("IssueDetectManager: finish detect. EventName: " + eventData.EventName + " ModuleName " + moduleName);
                        //metrics
                        if (!string.Equals(eventData.EventName, "AppLaunch", StringComparison.OrdinalIgnoreCase) || moduleResult.issuecount == 0)
                        {
                            // Metrics are skipped only for AppLaunch events (matched
                            // case-insensitively) whose module reported a nonzero issue count.
                            // Every other result, including failures, is recorded with the shared
                            // session id.
                            CollectDetectionMetrics.Instance.CollectMetricsOfDetectionResults(eventData, moduleResult, metricsAppSessionId);
                        }
                        return moduleResult;
                    });
                }

                LogUtil.Logger.Info($"Issue detection completed. Total issues found: {allIssues.Count}");
            }
            catch (Exception ex)
            {
                var msg = "Error during issue detection: " + ex.Message;
                LogUtil.Logger.Error(msg);
            }
        }

        /// <summary>
        /// Copies all handlers under the lock, then cancels them outside it, so CancelDetection
        /// never runs while the tracking lock is held. A failure on one handler is logged and the
        /// remaining handlers are still cancelled.
        /// </summary>
        public void CancelAllDetections()
        {
            List<IssueTrackHandler> handlers;
            lock (_issueTrackManagerLock)
            {
                handlers = _issueTrackManager.GetAllHandlersSnapshot();
            }

            foreach (var h in handlers)
            {
                try
                {
                    LogUtil.Logger.Info($"IssueDetectManager: Cancelling detection for module: {h.GetModuleName()}");
                    h.CancelDetection();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"IssueDetectManager: Cancel failed for module {h.GetModuleName()}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs the module on a thread-pool thread and folds every outcome into a DetectionResult
        /// instead of throwing. Success is true only when the module is loaded and returns a
        /// non-empty string. The issue count and list are then read from the track handler, which
        /// the module fills during Handle_Detect_Issues.
        /// </summary>
        private async Task<DetectionResult> ExecuteDetectionModuleAsync(string moduleName, IssueTrackHandler trackhandler)
        {
            return await Task.Run(() =>
            {
                var result = new DetectionResult { ModuleName = moduleName };
                
                try
                {
                    var module = DetectModuleManager.GetInstance().GetModule(moduleName);
                    if (module == null)
                    {
                        LogUtil.Logger.Error($"Module {moduleName} is not loaded");
                        result.Success = false;
                        result.ErrorMessage = "Module not loaded";
                        return result;
                    }

                    // 调用统一的检测接口
                    LogUtil.Logger.Info("Calling Handle_Detect_Issues for module: " + moduleName);

                    var detectResult = module.Handle_Detect_Issues(trackhandler);
                    
                    if (string.IsNullOrEmpty(detectResult))
                    {
                        result.Success = false;
                        result.ErrorMessage = "Module returned empty detection result";
                        return result;
                    }

                    // IssueTrackHandler内部已经处理了issue解析和存储
                    result.Success = true;
                    result.issuecount = trackhandler.GetIssueCount();
                    result.IssuesList = trackhandler.GetIssuesList();
                    result.ScanTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception executing module {moduleName}: {ex.Message}");
                    result.Success = false;
                    result.ErrorMessage = ex.Message;
                }

                return result;
            });
        }

        public bool IsInitialized => _isInitialized;
    }

    /// <summary>
    /// IssueTrackManager
    /// </summary>
    public class IssueTrackManager
    {
        //key is the MetaData AppExeName, list is queue
        private readonly ConcurrentDictionary<string, List<IssueTrackHandler>> _processIssueTrackDict = new ConcurrentDictionary<string, List<IssueTrackHandler>>();

        //key is the event name
        private readonly ConcurrentDictionary<string, List<IssueTrackHandler>> _eventTypeIssueTrackDict = new ConcurrentDictionary<string, List<IssueTrackHandler>>();

        /// <summary>
        /// Add track handler.
        /// </summary>
        /// <param name="eventData"></param>
        /// <param name="handler"></param>
        public void Add(EventBase eventData, IssueTrackHandler handler)
        {
            // Each handler goes into exactly one table: the app-name table when the metadata has
            // AppExeName, otherwise the event-name table. GetOrAdd creates the list atomically,
            // and the list itself is locked because List is not thread-safe.
            if (eventData.Metadata.TryGetValue("AppExeName", out var value))
            {
                var appname = value?.ToString();
                var list = _processIssueTrackDict.GetOrAdd(appname, _ => new List<IssueTrackHandler>());
                lock (list)
                {
                    list.Add(handler);
                }
            }
            else
            {
                var list2 = _eventTypeIssueTrackDict.GetOrAdd(eventData.EventName, _ => new List<IssueTrackHandler>());
                lock (list2)
                {
                    list2.Add(handler);
                }
            }
        }
        /// <summary>
        /// Find process in progress.
        /// </summary>
        /// <param name="appexename"></param>
        public List<IssueTrackHandler> FindByAppExeName(string appexename)
        {
            // Returns the live list, not a copy. Callers that read it must lock it, as Find and
            // FindWithCondition do.
            if (!_processIssueTrackDict.TryGetValue(appexename, out var list))
            {
                return null;
            }
            return list;
        }

        public List<IssueTrackHandler> FindByEventType(string eventType)
        {
            if (!_eventTypeIssueTrackDict.TryGetValue(eventType, out var list))
            {
                return null;
            }
            return list;
        }

        /// <summary>
        /// Returns a copy taken under the list's lock, or null when no list exists for the key. The
        /// copy may be empty once handlers have been removed.
        /// </summary>
        public List<IssueTrackHandler> Find(EventBase eventData)
        {
            List<IssueTrackHandler> list;
            if(eventData.Metadata.TryGetValue("AppExeName", out var value))
            {
                var appname = value?.ToString();
                list = FindByAppExeName(appname);
                if (list!=null)
                {
                    lock (list)
                    {
                        return new List<IssueTrackHandler>(list);
                    }
                }
            }
            else
            {
                list = FindByEventType(eventData.EventName);
                if (list != null)
                {
                    lock (list)
                    {
                        return new List<IssueTrackHandler>(list);
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Works like Find, but the metadata key is MatchCondition, and whatever value it holds is
        /// looked up in the app-name table. Example: MatchCondition AppExeName with value app.exe
        /// finds the handlers added for app.exe.
        /// </summary>
        public List<IssueTrackHandler> FindWithCondition(EventBase eventData, string MatchCondition)
        {
            List<IssueTrackHandler> list;
            if (eventData.Metadata.TryGetValue(MatchCondition, out var value))
            {
                var appname = value?.ToString();
                list = FindByAppExeName(appname);
                if (list != null)
                {
                    lock (list)
                    {
                        return new List<IssueTrackHandler>(list);
                    }
                }
            }
            else
            {
                list = FindByEventType(eventData.EventName);
                if (list != null)
                {
                    lock (list)
                    {
                        return new List<IssueTrackHandler>(list);
                    }
                }
            }
            return null;

        }


        /// <summary>
        /// Removes the handler from the same table Add chose, using the same metadata rule, so it
        /// must get the event the handler was added with. Emptied lists stay in the dictionary.
        /// Returns false when either the key or the handler is not found.
        /// </summary>
        public bool RemoveHandler(EventBase eventData, IssueTrackHandler handler)
        {
            if (eventData.Metadata.TryGetValue("AppExeName", out var value))
            {
                string appname = value?.ToString();
                if (_processIssueTrackDict.TryGetValue(appname, out var list2))
                {
                    lock (list2)
                    {
                        return list2.Remove(handler);
                    }
                }
            }
            else
            {
                if (_eventTypeIssueTrackDict.TryGetValue(eventData.EventName, out var list))
                {
                    lock (list)
                    {
                        return list.Remove(handler);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 获取所有正在进行的检测句柄快照
        /// </summary>
        public List<IssueTrackHandler> GetAllHandlersSnapshot()
        {
            // Each list is copied under its own lock, so the snapshot is consistent within each
            // list but not across lists. Null values are skipped.
            var snapshot = new List<IssueTrackHandler>();
            foreach (var kv in _processIssueTrackDict.Values)
            {
                if (kv == null) continue;
                lock (kv)
                {
                    snapshot.AddRange(kv);
                }
            }
            foreach (var kv in _eventTypeIssueTrackDict.Values)
            {
                if (kv == null) continue;
                lock (kv)
                {
                    snapshot.AddRange(kv);
                }
            }
            return snapshot;
        }
    }
}
