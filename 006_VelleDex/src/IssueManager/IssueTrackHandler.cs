/*
 * Tracks one issue-detection run for a module, started by an event. It builds the request JSON
 * from the event's name and metadata and owns a native event used as a cancel signal.
 * OnDetectedIssue parses each response into a DetectionResult. A result that carries an issue is
 * dispatched through EventCenter as an "IssuesDetectedEvent" on a background task, and AppLaunch
 * results also feed metrics when a session id is set. The issue count and list are updated under a
 * lock on the instance. CancelDetection signals the event, and the finalizer signals it if that
 * never happened before closing the handle.
 */
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.ContractHandlers;
using VelleDex.Config;
using VelleDex.MetricsHelper;
using VelleDex.EventHandler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelleDex.IssueManager
{
    public class IssueTrackHandler
    {
        private string _modulename;
        /// <summary>
        /// Native handle for the cancel event. It is reset to zero once closed.
        /// </summary>
        private nint _cancelEvent = IntPtr.Zero;
        private EventBase _eventinfo;
        /// <summary>
        /// Incremented for every non-empty response, including responses that report no issue.
        /// </summary>
        private int _issueCount;
        List<DetectedIssue> _issuesList = new();
        IssueDetectRequest _detectedrequest;
        bool _iscanceled = false;
        EventCenter _eventCenter;
        DateTime _detectstarttime;
        private string _metricsAppSessionId = string.Empty;

        public IssueTrackHandler(string modulename, EventBase eventinfo)
        {
            _modulename = modulename;
            _eventinfo = eventinfo;
            // Local time taken at construction. It becomes ScanTime for detected issues.
            _detectstarttime = System.DateTime.Now;

            // The request carries the triggering event name and its metadata serialized to JSON.
            _detectedrequest = new IssueDetectRequest
            {
                EventSrc = eventinfo.EventName,
                EventParameter = JsonConvert.SerializeObject(eventinfo.Metadata)
            };

            _eventCenter = EventCenter.GetInstance();
            // The arguments follow the Win32 CreateEvent order: manual-reset, initially
            // unsignaled, unnamed. Once set, the event stays signaled.
            _cancelEvent = NativeAPIHelper.CreateEvent(IntPtr.Zero, true, false, null!);
        }
        /// <summary>
        /// If no cancel happened, the event is signaled first so any waiter is released. The handle
        /// is then closed.
        /// </summary>
        ~IssueTrackHandler()
        {
            if (_cancelEvent != IntPtr.Zero)
            {
                if (!_iscanceled)
                {
                    NativeAPIHelper.SetEvent(_cancelEvent);
                }
                NativeAPIHelper.CloseHandle(_cancelEvent);
                _cancelEvent = IntPtr.Zero;
            }
        }

        // 解析检测结果
        private void ParseDetectionResults(string detectionJson, ref DetectionResult result)
        {
            try
            {
                var detecteresponse = JsonConvert.DeserializeObject<IssueDetectReponse>(detectionJson);
                if(detecteresponse != null)
                {

                    // Only IssueDetected fills Issues and the timing fields. The other statuses, a
                    // null response or a parse failure leave Issues null, so OnDetectedIssue skips
                    // dispatch.
                    switch (detecteresponse.GetDetectStatusEnum())
                    {
                        case DetectStatus.NoIssueDetected:
                            result.ModuleName = _modulename;
                            result.Success = true;
                            LogUtil.Logger.Info("No issues detected.");
                            break;
                        case DetectStatus.IssueDetected:
                            LogUtil.Logger.Info("Issues detected.");
                            result.ModuleName = _modulename;
                            result.Success = true;
                            result.ScanTime = _detectstarttime;
                            result.ReportTime = System.DateTime.Now;
                            result.Issues = detecteresponse.DetectedIssueInfo;
                            result.TriggerEventName= _eventinfo.EventName;
                            result.TriggerEventMetaData = JsonConvert.SerializeObject(_eventinfo.Metadata);
                            break;
                        case DetectStatus.DetectionError:
                            result.ModuleName = _modulename;
                            result.Success = false;
                            LogUtil.Logger.Error("Error in detection results.");
                            break;
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error parsing detection results: " + ex.Message);
            }
        }

        // 回调处理检测到的问题
        public int OnDetectedIssue(string detecteresponse)
        {
            // Returns 1 only for empty input. Any other response returns 0, even if parsing
            // failed.
            if (string.IsNullOrEmpty(detecteresponse))
            {
                LogUtil.Logger.Error("OnDetectedIssue: receive issue report is null or empty");
                return 1;
            }
            DetectionResult result = new DetectionResult();

            ParseDetectionResults(detecteresponse,ref result);
            LogUtil.Logger.Info("Get issue: " + detecteresponse);

            // Post issue detect event
            if(result.Issues != null)
            {
                // Not awaited: OnDetectedIssue returns before EventCenter's handlers run.
                Task.Run(async () =>
                {
                    // 发布问题检测事件
                    var issueEvent = new IssueNotifyEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        EventName = "IssuesDetectedEvent",
                        EventType = 1001,
                        Priority = 2,// 假设高优先级
                        Timestamp = DateTime.Now,
                        Metadata = new Dictionary<string, object>
                        {
                            ["DetectionResult"] = result
                        }
                    };

                    var eventinfo = JsonConvert.SerializeObject(_eventinfo.Metadata);

                    LogUtil.Logger.Info("OnDetectedIssue: receive issue report, SourceEventName " + _eventinfo.EventName + " IssueName " + issueEvent.EventName + " IssueRelatedData " + eventinfo + " ");

                    await _eventCenter.DispatchAsync(issueEvent);

                });
                
                // Metrics are collected only when SetMetricsSessionId supplied a non-empty id and
                // the trigger event is named "AppLaunch", compared ignoring case. IssuesList wraps
                // the single issue.
                if (!string.IsNullOrEmpty(_metricsAppSessionId) &&
                    string.Equals(_eventinfo.EventName, "AppLaunch", StringComparison.OrdinalIgnoreCase))
                {
                    result.IssuesList = new List<DetectedIssue> { result.Issues! };
                    LogUtil.Logger.Info("OnDetectedIssue: collecting metrics immediately for AppLaunch issue " + result.Issues.IssueId);
                    CollectDetectionMetrics.Instance.CollectMetricsOfDetectionResults(_eventinfo!, result, _metricsAppSessionId);
                }
            }

            // Shares the instance lock with GetIssueCount and GetIssuesList.
            lock (this)
            {
                _issueCount++;
                if (result.Issues != null && _issuesList != null)
                {
                    _issuesList.Add(result.Issues);
                }
            }

            return 0;
        }

        // 取消检测进程
        public void CancelDetection()
        {
            // The flag set here tells the finalizer not to signal the event again.
            NativeAPIHelper.SetEvent(_cancelEvent);
            _iscanceled = true;
        }

        // 获取取消事件句柄
        public nint GetCancelEvent()
        {
            return _cancelEvent;
        }

        // 获取 JSON 格式的请求
        public string GetIssueDetectRequest()
        {
            return _detectedrequest.ToJson();
        }

        // 获取模块名称
        public string GetModuleName()
        {
            return _modulename;
        }

        // 获取检测到的问题数量
        public int GetIssueCount()
        {
            lock (this)
            {
                return _issueCount;
            }
        }

        // 获取检测到的问题列表
        public List<DetectedIssue> GetIssuesList()
        {
            lock (this)
            {
                // Returns the list object itself, so the caller sees issues added later by
                // OnDetectedIssue.
                return _issuesList;
            }
        }

        public void SetMetricsSessionId(string metricsAppSessionId)
        {
            // Null is stored as empty, which turns off AppLaunch metrics.
            _metricsAppSessionId = metricsAppSessionId ?? string.Empty;
        }
    }
}
