/*
 * Turns the starting and stopping of configured application processes into APP_LAUNCH and APP_EXIT
 * system events dispatched through EventCenter. Initialize must run first for live monitoring: it
 * wires ProcessMonitor callbacks that deserialize the monitor's JSON process info and dispatch
 * from a pool task, narrows the monitor to the exe names AppDeviceManager supplies, and starts it.
 * Handle_Detect_Issues works without the monitor, matching already running processes against the
 * configured exe names and queuing a launch event for each match. Handle_Fix_Issues does no
 * repair.
 */
using VelleDex.ContractHandlers;
using VelleDex.Database;
using VelleDex.EventHandler;
using VelleDex.IssueManager;
using VelleDex.Utility;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Management;
using System.Runtime.InteropServices;
using VelleDex.MetricsHelper;
using Newtonsoft.Json;
using VelleDex.Config;

namespace VelleDex.Module
{
    #region scan module
    /// <summary>
    /// 进程扫描模块
    /// 这是一个检测模块，负责监控名单内的应用进程
    /// 并将应用启动/退出事件推送到事件中心
    /// </summary>
    public class ProcessScanModule : DetectionInternalModule, IDetectionModule
    {
        private string _moduleName;
        private ProcessMonitor _processMonitor;
        private EventCenter _eventCenter;
        /// <summary>
        /// This is a separate AppDeviceManager from the one built in Initialize;
        /// Handle_Detect_Issues reads its list directly.
        /// </summary>
        private AppDeviceManager _appDeviceManager = new AppDeviceManager(null);

        public ProcessScanModule(string moduleName)
        {
            _moduleName = moduleName;
        }

        public void Initialize()
        {
            LogUtil.Logger.Info($"Initializing ProcessScanModule: {_moduleName}");
            _eventCenter = EventCenter.GetInstance();

            _processMonitor = new ProcessMonitor();
            // Each callback hands its work to Task.Run and returns at once, so the monitor does
            // not wait on JSON parsing or dispatch.
            _processMonitor.OnProcessStarted += (processinfo) => 
            {
                Task.Run(async () =>
                {
                    //创建事件对象
                    AppInformation procinfo = JsonConvert.DeserializeObject<AppInformation>(processinfo);
                    SystemEvent appEvent = new SystemEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        EventName = ContractConstants.EventSource_APP_LAUNCH,
                        EventType = 3, //其他事件 app launch只会触发一次
                        Priority = 1,
                        Timestamp = DateTime.Now,
                        Metadata = new Dictionary<string, object>
                        {
                            { "ProcessId", procinfo.ProcessId },
                            { "AppName", procinfo.AppName },
                            { "AppExeName", procinfo.AppExeName }
                        }
                    };

                    LogUtil.Logger.Info("Send Process launch app EventCenter...");
                    //将事件提交给事件中心
                    await _eventCenter.DispatchAsync(appEvent);
                });
            };

            _processMonitor.OnProcessStopped += (processinfo) =>
            {
                Task.Run(async () =>
                {
                    //创建事件对象
                    AppInformation procinfo = JsonConvert.DeserializeObject<AppInformation>(processinfo);
                    SystemEvent appEvent = new SystemEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        EventName = ContractConstants.EventSource_APP_EXIT,
                        EventType = 3, //其他事件 app exit只会触发一次
                        Priority = 1,
                        Timestamp = DateTime.Now,
                        Metadata = new Dictionary<string, object>
                        {
                            { "ProcessId", procinfo.ProcessId },
                            { "AppName", procinfo.AppName },
                            { "AppExeName", procinfo.AppExeName }
                        }
                    };

                    LogUtil.Logger.Info("Send Process exit app EventCenter...");
                    //将事件提交给事件中心
                    await _eventCenter.DispatchAsync(appEvent);
                });
            };
            //更新配置，仅监控一定名单内的进程
            AppDeviceManager manager = new AppDeviceManager(null);
            // The target list is passed in before StartMonitoring, so monitoring starts already
            // narrowed to these names.
            _processMonitor.UpdateTargetProcessNameList(manager.GetAllExeNames());

            _processMonitor.StartMonitoring();
        }
        
        /// <summary>
        /// Returns "Finish" as soon as the events are queued; the dispatches run later and their
        /// outcome is not reported back. Names are compared lowercased, so MyApp.EXE matches
        /// myapp.exe.
        /// </summary>
        public string Handle_Detect_Issues(IssueTrackHandler trackhander)
        {
            string reslut = "Finish";
            List<AppInformation> processlist = ProcessUtility.GetRunningProcessInformation();
            foreach (var item in _appDeviceManager._appDeviceList)
            {
                if (!string.IsNullOrEmpty(item.Exe_name))
                {
                    string targetProcessKey = item.Exe_name.ToLowerInvariant();
                    foreach (var procinfo in processlist)
                    {
                        // Each running process with a matching name gets its own event, so two
                        // instances of one exe produce two launch events.
                        if (procinfo.AppExeName.ToLowerInvariant() == targetProcessKey)
                        {
                            //创建事件对象
                            Task.Run(() =>
                            {
                                // procinfo is a fresh variable on each foreach pass, so each
                                // queued task captures its own process. Unlike the monitor events,
                                // AppExeName is stored lowercased here, and DispatchAsync is
                                // started without being awaited.
                                SystemEvent appEvent = new SystemEvent
                                {
                                    EventId = Guid.NewGuid().ToString(),
                                    EventName = ContractConstants.EventSource_APP_LAUNCH,
                                    EventType = 3, //其他事件 app launch只会触发一次
                                    Priority = 1,
                                    Timestamp = DateTime.Now,
                                    Metadata = new Dictionary<string, object>
                                    {
                                        { "ProcessId", procinfo.ProcessId },
                                        { "AppName", procinfo.AppName },
                                        { "AppExeName", procinfo.AppExeName.ToLowerInvariant() }
                                    }
                                };
                                LogUtil.Logger.Info($" - EventSource: {appEvent.EventName}");
                                LogUtil.Logger.Info($" - EventId: {appEvent.EventId}");
                                LogUtil.Logger.Info(""); // 空行
                                LogUtil.Logger.Info("Send Process launch app event to EventCenter...");
                                //将事件提交给事件中心
                                EventCenter.GetInstance().DispatchAsync(appEvent);
                            });
                        }
                    }
                }
            }
            return reslut;
        }

        public string Handle_Fix_Issues(string issueJson)
        {
            // No repair is attempted; every call returns the literal "Finish".
            string result = "Finish";
            return result;
        }
    }
    #endregion scan module

}
