/*
 * Turns one detection result into device-status telemetry records sent through
 * EventLogger.LogDeviceStatusEvent. The public entry queues the work on the thread pool and
 * returns at once; the worker reads the event name and AppExeName from the triggering event, maps
 * the result's module name to a device type, and stops if the type is unknown. For UserLogin,
 * S3Resume and Manual events it records whether detection finished and, on success, a driver and
 * service status per reported issue, falling back to Normal and Running. For every event it then
 * records per-issue app-usage items. When no exe name is known, the app name comes from the name
 * field of an issue's device JSON.
 */
using VelleDex.Config;
using VelleDex.ContractHandlers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using VelleDex.IssueManager;

namespace VelleDex.MetricsHelper
{
    public class CollectDetectionMetrics
    {
        private static object g_lockObj = new object();
        private static CollectDetectionMetrics g_collectMetrics;


        private CollectDetectionMetrics() { }
        /// <summary>
        /// Every read takes the lock, not only the first, so creation happens once at the cost of
        /// locking on each access.
        /// </summary>
        public static CollectDetectionMetrics Instance
        {
            get
            {
                lock (g_lockObj)
                {
                    if(g_collectMetrics == null)
                    {
                        g_collectMetrics = new CollectDetectionMetrics();
                    }
                    return g_collectMetrics;
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the task is neither returned nor awaited, so the caller cannot observe
        /// completion, and because the worker catches its own exceptions, failures show up only in
        /// the log.
        /// </summary>
        public void CollectMetricsOfDetectionResults(EventBase eventData,DetectionResult result, string appSessionId)
        {
            Task.Run(() => 
            {
               _CollectMetricsOfDetectionResults(eventData,result, appSessionId);
            });
        }

        public void _CollectMetricsOfDetectionResults(EventBase eventData,DetectionResult result, string appSessionId)
        {
            try
            {
                if (result == null)
                {
                    LogUtil.Logger.Info("DetectionResult is null. No need to collect metrics");
                    return;
                }
                
                // 提取eventData中的必要字段
                string eventName = string.Empty;
                string appExeName = string.Empty;
                // A null eventData leaves both strings empty, which matches none of the three
                // event names below, so only app-usage records are written.
                if (eventData != null)
                {
                    eventName = eventData.EventName;
                    if (eventData.Metadata != null && eventData.Metadata.ContainsKey("AppExeName"))
                    {
                        // A key that is present with a null value throws here; the outer catch
                        // logs it and nothing is recorded for this result.
                        appExeName = eventData.Metadata["AppExeName"].ToString();
                    }
                    LogUtil.Logger.Info($"Scan result: EventName={eventName}, AppExeName={appExeName}");
                }
                
                LogUtil.Logger.Info($"Try to collect metrics. Detection result={result.Success}, module={result.ModuleName}, issuecount={result.issuecount}, listCount={result.IssuesList?.Count}");
                
                // 获取设备类型和项名称
                string itemParent = string.Empty;
                string drvItemName = string.Empty;
                string svcItemName = string.Empty;
                // GetDeviceVariables fills the three names through ref; when it returns false
                // nothing at all is recorded, not even app-usage items.
                if (!GetDeviceVariables(result, ref itemParent, ref drvItemName, ref svcItemName))
                {
                    LogUtil.Logger.Info("Module name not recognized to collect metrics.");
                    return;
                }

                // 官方要求：user login,resume from S3以及手动触发时，记录driver & service status
                // 但是实际上，不管采集结果如何，只要触发检测，就记录driver & service status
                if (string.Equals(eventName, "UserLogin", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(eventName, "S3Resume", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(eventName, "Manual", StringComparison.OrdinalIgnoreCase))
                {
                    // Event names are compared case-insensitively, so "manual" or "USERLOGIN" also
                    // qualify.
                    LogUtil.Logger.Info($"Record driver & service status.EventName={eventName}");
                    // 记录driver状态指标
                    bool success = result.Success;
                    // One status string serves both driver and service; the issue-id slot carries
                    // check_finish_driver or check_finish_service only on success and is empty on
                    // error.
                    string driverStatus = success ? "DetectFinished" : "DetectError";
                    EventLogger.Instance.LogDeviceStatusEvent(drvItemName, driverStatus,
                        itemParent, success? "check_finish_driver":"", "", appSessionId);

                    //记录Service状态指标
                    if (!itemParent.StartsWith("touchpad", StringComparison.OrdinalIgnoreCase))
                    {
                        // Device types starting with "touchpad" never get service records, here or
                        // in RecordDeviceStatusMetrics, so they report driver status only.
                        EventLogger.Instance.LogDeviceStatusEvent(svcItemName, driverStatus,
                        itemParent, success? "check_finish_service":"", "", appSessionId);
                    }    

                    //采集异常时，不需要继续采集driver service状态
                    if (!success)
                    {
                        LogUtil.Logger.Info($"Detection failed. No status metrics available");
                    }
                    else
                    {
                        // 准备driver和service状态
                        drvItemName = drvItemName + "-status";
                        // Example: for itemParent "camera" the names become
                        // "camera-driver-detect-status" and "camera-service-detect-status", which
                        // keeps them apart from the detect-phase records written above.
                        svcItemName = svcItemName + "-status";
                        // 解析检测结果并记录driver与service状态指标
                        RecordDeviceStatusMetrics(result, appSessionId, itemParent, drvItemName, svcItemName, appExeName);
                    }
                }

                // 记录app使用的device/resource issue Metrics
                RecordAppUseDeviceMetrics(result, appSessionId, itemParent,appExeName);
            }
            catch (Exception ex)
            {
                // Any exception during collection is logged and swallowed here, so records written
                // before the failure stay sent while the rest are skipped.
                LogUtil.Logger.Error($"Error parsing detection results: {ex.Message}");
                return;
            }
        }

        /// <summary>
        /// Returns true only when IssueConstants maps the module name to a non-empty type other
        /// than "unknown". On false the driver and service names are left untouched, though
        /// itemParent has already been overwritten; for a type of "audio" they become
        /// "audio-driver-detect" and "audio-service-detect".
        /// </summary>
        private bool GetDeviceVariables(DetectionResult result, 
            ref string itemParent, ref string drvItemName, ref string svcItemName)
        {
            // 步骤 1: 前置空值校验（杜绝空引用异常，核心保障）
            if (result == null || string.IsNullOrEmpty(result.ModuleName))
            {
                return false;
            }
            string moduleName = result.ModuleName ?? string.Empty;


            // 步骤 2: 获取设备类型、驱动 / 服务项名称 (调用IssueConstants的新方法)
            itemParent =  IssueConstants.GetDeviceTypeFromModuleName(moduleName);

            // 步骤 3: 校验是否为有效设备类型（排除unknown类型（无对应设备），同时保障获取的itemParent有效）
            if (!string.IsNullOrEmpty(itemParent) && itemParent != "unknown")
            {
                // 拼接日志所需的驱动/服务项名称
                drvItemName = $"{itemParent}-driver-detect";
                svcItemName = $"{itemParent}-service-detect";
                return true;
            }
            return false;
        }

        /// <summary>
        /// 记录设备驱动和服务状态指标
        /// </summary>
        private void RecordDeviceStatusMetrics(DetectionResult result, string appSessionId, 
            string itemParent, string drvItemName, string svcItemName, string appExeName)
        {
            // 假设result中包含issuelist，包含所有的issuedata
            bool transisnormal = false; bool serviceisnormal = false;
            // transisnormal and serviceisnormal start false and are set true once any driver
            // problem or stopped service is seen; their only effect is to suppress the Normal and
            // Running fallbacks written at the end.
            if(result != null && result.IssuesList != null && result.IssuesList.Count > 0)
            {
                foreach (var issue in result.IssuesList)
                {
                    if (issue == null || string.IsNullOrEmpty(issue.IssueId))
                    {
                        LogUtil.Logger.Info("Skip. Issue is null or empty.");
                        continue;
                    }

                    //默认为空,有问题才上报
                    string dataValueService = string.Empty;
                    //AppName，用于数采记录对应是什么应用因为什么无法使用什么硬件或驱动
                    string appName = appExeName;

                    string problem = string.Empty;

                    // Matching uses the lowercased issue id and does not compare it with
                    // itemParent, so a listed id is recorded under the current device's item names
                    // whichever device it names; an unlisted id produces nothing and leaves both
                    // flags alone.
                    switch (issue.IssueId.ToLower())
                    {
                        case "audio_driver_missing":
                            problem = "Missing"; transisnormal = true;
                            break;
                        case "audio_device_exclamation":
                            problem = "Exclamation"; transisnormal = true;
                            break;
                        case "audio_driver_disable":
                            problem = "Disable"; transisnormal = true;
                            break;
                        case "audio_service_stop":
                            dataValueService = "Stop"; serviceisnormal = true;
                            break;


                        case "camera_driver_missing":
                            problem = "Missing"; transisnormal = true;
                            break;
                        case "camera_device_exclamation":
                            problem = "Exclamation"; transisnormal = true;
                            break;
                        case "camera_driver_disable":
                            problem = "Disable"; transisnormal = true;
                            break;
                        case "camera_service_stop":
                            dataValueService = "Stop"; serviceisnormal = true;
                            break;



                        case "common_driver_missing":
                            problem = "Missing"; transisnormal = true;
                            break;


                        case "touchpad_driver_missing":
                            problem = "Missing"; transisnormal = true;
                            break;
                        case "touchpad_driver_exclamation":
                            problem = "Exclamation"; transisnormal = true;
                            break;
                        case "touchpad_driver_disable":
                            problem = "Disable"; transisnormal = true;
                            break;
                        case "touchpad_service_stop":
                            dataValueService = "Stop"; serviceisnormal = true;
                            break;

                        default:
                            break;
                    }

                    // Driver problems are recorded with the lowercased issue id in the issue slot
                    // and the app name as the parameter; a blank exe name falls back to the name
                    // parsed from this issue's data, and an exception there keeps the blank value.
                    if (!string.IsNullOrEmpty(problem))
                    {
                        LogUtil.Logger.Info("Collect driver metrics: " + drvItemName + " - " + problem);
                        //3、数采数据埋点，issue相关数据
                        //appName和issueid需要从之前的issue中获取。它们不需要和当前的事件匹配
                        if (string.IsNullOrWhiteSpace(appName))
                        {
                            try
                            {
                                appName = ParseIssueIdFromIssuesList(issue);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Logger.Error("Error parsing issue: " + ex.Message);
                            }
                        }

                        EventLogger.Instance.LogDeviceStatusEvent(drvItemName, problem,
                            itemParent, issue.IssueId.ToLower(), appName, appSessionId);
                    }

                    if (!string.IsNullOrEmpty(dataValueService) &&
                        !itemParent.StartsWith("touchpad", StringComparison.OrdinalIgnoreCase))
                    {
                        LogUtil.Logger.Info("Collect service metrics: " + svcItemName + " - " + dataValueService);

                        EventLogger.Instance.LogDeviceStatusEvent(svcItemName, dataValueService,
                            itemParent, issue.IssueId.ToLower(), appName, appSessionId);
                    }
                }
               
            }

            // 没有发现定义issue，所有未记录到的内容set normal
            LogUtil.Logger.Info("No issue found. Record driver or service status as normal");
            // Example: a list holding only camera_service_stop under "camera" writes Stop for the
            // service and, since no driver problem was seen, Normal for the driver; an empty or
            // null list writes Normal and, except for touchpad, Running.
            if (!transisnormal)
            {
                LogUtil.Logger.Info("Collect driver metrics: " + drvItemName + " is normal");
                EventLogger.Instance.LogDeviceStatusEvent(drvItemName, "Normal",
                            itemParent, "", "", appSessionId);
            }
            if (!serviceisnormal && !itemParent.StartsWith("touchpad", StringComparison.OrdinalIgnoreCase))
            {
                LogUtil.Logger.Info("Collect service metrics: " + svcItemName + " is running");
                EventLogger.Instance.LogDeviceStatusEvent(svcItemName, "Running",
                            itemParent, "", "", appSessionId);
            }
        }


        /// <summary>
        /// Unlike the status records, these are written for every triggering event; each recognised
        /// issue id becomes its own item, with the lowercased id used as both item name and issue
        /// slot and a fixed value such as PrivacyDisable.
        /// </summary>
        private void RecordAppUseDeviceMetrics(DetectionResult result, string appSessionId, 
            string itemParent, string appExeName)
        {
            // 假设result中包含issuelist，包含所有的issuedata
            if (result == null || 
                result.IssuesList == null || 
                result.IssuesList.Count == 0)
            {
                LogUtil.Logger.Info("No app usage metrics available");
                return;
            }
            
            foreach (var issue in result.IssuesList)
            {
                if (issue == null  || string.IsNullOrEmpty(issue.IssueId))
                {
                    LogUtil.Logger.Info("Skip. Issue is null or empty.");
                    continue;
                }

                // 记录 app的解析result。
                // AppUsage_Microphone 的 data_value可以取值 UseInternalDevice、PrivacyDisable、NotFoundDevice等
                //DeviceInUse_Microphone & DeviceInUse_SpkOrCamera的data_value可以取值 DeviceOccupied
                string appName = appExeName;
                string itemName = string.Empty;
                string dataValue = "";

                string data_type = issue.IssueId.ToLower();

                switch (data_type)
                {
                    case "audio_no_permission":
                        itemName = data_type;
                        dataValue = "NoPermission";  //运行应用无麦克风权限跳过检测,直接上报
                        
                        break;
                    
                    case "audio_privacy_disable":
                        itemName = data_type;
                        dataValue = "PrivacyDisable";//隐私设置禁止了麦克风
                        break;
                    case "audio_using_virtualdevice":
                        itemName = data_type;
                        dataValue = "UseVirtualDevice";//应用正在用虚拟设备->应用设置上没有可用的设备
                        break;

                    case "audio_spk_mic_not_same_device":
                        itemName = data_type;
                        dataValue = "NotSameDevice";//应用麦克风和扬声器没有用同一个设备
                        break;

                    case "audio_not_latest_plugin_device":
                        itemName = data_type;
                        dataValue = "NotLastestDevice";//应用没有使用最新的设备，比如最新插入的设备
                        break;

                    case "audio_using_internal_device":
                        itemName = data_type;
                        dataValue = "UseInternalDevice"; //应用正在用内置扬声器
                        break;
                    case "audio_multi_spks_or_mics":
                        itemName = data_type;
                        dataValue = "MultiSpeakerMic"; //存在6路扬声器或者多路麦克风
                        break;
                    // C# matches switch cases regardless of their order, so the camera and
                    // touchpad cases placed after default are still reached.
                    default:
                        break;

                    case "camera_no_permission":
                        itemName = data_type;
                        dataValue = "NoPermission";  //运行应用无摄像头权限
                        break;
                    case "camera_shutter_off":
                        itemName = data_type;
                        dataValue = "ShutterOff";//摄像头快门关闭
                        break;
                    case "camera_device_occupied":
                        //app占用摄像头或来电占用摄像头——就绪检测不出问题，但应用关闭仍无法使用
                        itemName = data_type;
                        dataValue = "DeviceOccupied"?? "DeviceOccupied"; 
                        break;

                    case "camera_privacy_disable":
                        itemName = data_type;
                        dataValue = "PrivacyDisable"; //隐私设置禁用摄像头访问
                        break;
                    case "camera_basic_issue":
                        itemName = data_type;
                        dataValue = "BasicIssue"; //红外摄像头出现图像模糊、黑白、偏色、过曝等问题
                        break;

                    case "touchpad_no_permission":
                        itemName = data_type;
                        dataValue = "NoPermission"; //应用无触摸板权限  
                        break;

                    case "touchpad_disable":
                        itemName = data_type;
                        dataValue = "Disable"; //触摸板应用权限禁用
                        break;
                }

                if(!string.IsNullOrEmpty(itemName))
                {
                    LogUtil.Logger.Info("Collect app metrics: " + itemName + " - " + dataValue);
                    //3、数采数据埋点，issue相关数据
                    //appName和issueid需要从之前的issue中获取。它们不需要和当前的事件匹配
                    if (string.IsNullOrWhiteSpace(appName))
                    {
                        try
                        {
                            appName = ParseIssueIdFromIssuesList(issue);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error("Error parsing issue: " + ex.Message);
                        }
                    }

                    EventLogger.Instance.LogDeviceStatusEvent(itemName, dataValue,
                        itemParent, issue.IssueId.ToLower(), appName, appSessionId);
                }
                else
                {
                    // An unrecognised issue id is only logged; there is no fallback record for app
                    // usage.
                    LogUtil.Logger.Info("Skip. itemKey is empty.");
                    continue;
                }
            }
        }
        /// <summary>
        /// Substring test on the lowercased text, so key casing does not matter. Because "problem"
        /// is a prefix of "problemcode", it is checked again after every "problemcode" is removed;
        /// data that has a ProblemCode field but no separate Problem field therefore fails.
        /// </summary>
        private bool IsValidDeviceIssueinfo(string deviceIssueinfo)
        {
            if (string.IsNullOrWhiteSpace(deviceIssueinfo)) return false;
            string lowerStr = deviceIssueinfo.ToLower();

            // 需要支持大小写属性同时出现，因为有时取出来的是小写，有时也可能取出来是大写。大小写属性在json解析时没法互相兼容
            if (lowerStr.Contains("devicetype") && lowerStr.Contains("name") &&
                lowerStr.Contains("driverversion") && lowerStr.Contains("problem") &&
                lowerStr.Contains("hardwareid") && lowerStr.Contains("problemcode"))
            {
                // 预处理：避免ProblemCode影响统计
                string tempStr = lowerStr.Replace("problemcode", "");
                if (tempStr.Contains("problem"))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the name field from the issue's device JSON, or an empty string when the issue
        /// lacks an id or data, fails the key test, or does not deserialize to an object.
        /// </summary>
        private string ParseIssueIdFromIssuesList(DetectedIssue issue)
        {
            if (issue == null || string.IsNullOrEmpty(issue.IssueId) || string.IsNullOrEmpty(issue.IssueData))
            {
                return string.Empty;
            }

            // 这里只取出设备信息里的name内容，因为可能会没有问题
            if (!IsValidDeviceIssueinfo(issue.IssueData))
            {
                return string.Empty;
            }

            // Marking each error as handled lets Json.NET continue past the bad part instead of
            // throwing, so partly invalid data can still yield a name, and
            // MissingMemberHandling.Ignore lets extra fields through.
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (sender, args) =>
                {
                    LogUtil.Logger.Warn($"JSON Deserialization error: {args.ErrorContext.Error.Message}");
                    args.ErrorContext.Handled = true;
                }
            };

            try
            {
                DeviceIssueinfo pObject = JsonConvert.DeserializeObject<DeviceIssueinfo>(issue.IssueData, settings);
                return pObject?.name ?? string.Empty;
            }
            catch(Exception ex) 
            {
                //默认返回值
                LogUtil.Logger.Error("Error parsing issue info: " + ex.Message);
            }

            return string.Empty;
        }
    }
}
