/*
 * Exposes RPC calls to script through COM. VantageRpcClientWrapper rewrites each JSON request and
 * passes it to a new VantageRpcClient, which runs the request on a thread-pool worker and reports
 * through the script callbacks. Ordinary requests use a shared static RpcClient with progress and
 * cancel checks. Listen requests register with ListenEventHubHelper and hold the worker until
 * Cancel is called. Every request is reported as a performance metric with its elapsed time,
 * response and error, including one rejected because the instance is busy.
 */
using GarneVel;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.InjectionObject.Components.RpcClients;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using Path = System.IO.Path;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class VantageRpcClient
    {
        /// <summary>
        /// Shared by all instances. Its MakeRequest returns the response directly, so parallel
        /// calls come only from separate worker threads.
        /// </summary>
        private static readonly RpcClient RpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        private bool _cancel;

        /// <summary>
        /// Set before the work is queued and cleared by the worker after it sends the metric. While
        /// it is set, another MakeRequestAsync on the same instance is rejected.
        /// </summary>
        private bool _taskRunning;

        /// <summary>
        /// Item1 is the progress callback and Item2 the success callback. ListenEventHubHelper
        /// receives this same tuple when the listener is added and when it is removed.
        /// </summary>
        private Tuple<object, object> _rpcCallbacks;

        /// <summary>
        /// Stored so that Cancel can tell whether the pending request is a listen request.
        /// </summary>
        private string _request;

        private ManualResetEvent _cancelEvent;

        public void MakeRequestAsync(string request, object successCallback, object errorCallback, object progressCallback)
        {
            _request = request;
            _rpcCallbacks = new Tuple<object, object>(progressCallback, successCallback);
            string response = null;
            string errorMsg = null;
            if (_taskRunning)
            {
                // A busy instance reports TaskRunning through errorCallback and sends a metric
                // with zero elapsed time and no response.
                COMHelper.InvokeJsCallBack(errorCallback, errorMsg = "TaskRunning");
                global::Features.Metrics.Helper.DeliveryHelper.SendWithGTA(GarneVel.Features.Metrics.MetricEventCreator.ContractPerformanceMetricsCreator.CreateEvent(request, 0, null, errorMsg));
                return;
            }

            var timer = new Stopwatch();
            timer.Start();
            _taskRunning = true;
            _cancel = false;
            // Created before queuing so a Cancel that arrives before the worker starts is not lost.
            _cancelEvent = new ManualResetEvent(false);

            ThreadPool.QueueUserWorkItem(context =>
            {
                try
                {
                    if (ListenEventHubHelper.IsListenEventHubRequest(request))
                    {
                        // Listen requests have no natural end; the worker blocks here until Cancel
                        // sets this event, then reports a listen-canceled response through
                        // successCallback.
                        // Add Listener then there would be end point for Response callback.
                        ListenEventHubHelper.MakeListenRequest(request, _rpcCallbacks);
                        // Handles a Cancel that ran before the listener was added: that earlier
                        // RemoveCallback had nothing to remove, so the removal happens here. The
                        // event is already set in that case, so WaitOne returns at once.
                        if (_cancel)
                        {
                            ListenEventHubHelper.RemoveCallback(_rpcCallbacks);
                        }

                        // Ready to wait cancel event is triggered.
                        _cancelEvent.WaitOne();
                        // The cancelled-listen response still goes to successCallback below. Its
                        // ErrorCode RpcListenCanceled is what tells script it was a cancel.
                        response = new Response() { Type = default(ResponseType), ErrorCode = (int)RpcCallbackResult.RpcListenCanceled, ErrorDesc = "Listen Canceled by User" }.ToJson();
                    }
                    else
                    {
                        // The first delegate runs for each progress message. It returns
                        // RpcListenCanceled when the app is shutting down, when Cancel has set
                        // _cancel, or when the script progress callback returns non-zero. The
                        // second delegate applies the same shutdown and cancel test without a
                        // progress value.
                        response = RpcClient.MakeRequest(request, (progress) =>
                        {
                            if (App.IsShuttingDown || _cancel)
                            {
                                //this will break current syncronous call stack
                                return RpcCallbackResult.RpcListenCanceled;
                            }
                            else
                            {
                                var result = COMHelper.InvokeJsCallBack(progressCallback, progress);
                                if (result != 0)
                                {
                                    //this will break current syncronous call stack
                                    return RpcCallbackResult.RpcListenCanceled;
                                }
                                return RpcCallbackResult.Success;
                            }
                        }, () =>
                        {
                            if (App.IsShuttingDown || _cancel)
                            {
                                return RpcCallbackResult.RpcListenCanceled;
                            }
                            return RpcCallbackResult.Success;
                        });
                    }

                    COMHelper.InvokeJsCallBack(successCallback, response);
                }
                catch (Exception ex)
                {
                    // errorMsg is captured so the metric records the failure. If the request
                    // threw, response stays null.
                    LogUtil.Logger.Error(errorMsg = ex.Message);
                    COMHelper.InvokeJsCallBack(errorCallback, errorMsg);
                }

                // Runs after both the success and the error path. _taskRunning is cleared last, so
                // the instance counts as busy until the metric has been handed off.
                timer.Stop();
                global::Features.Metrics.Helper.DeliveryHelper.SendWithGTA(GarneVel.Features.Metrics.MetricEventCreator.ContractPerformanceMetricsCreator.CreateEvent(request, timer.ElapsedMilliseconds, response, errorMsg));
                _taskRunning = false;
            });
        }

        /// <summary>
        /// For an ordinary request this only sets the flag, which the RPC delegates see at their
        /// next call. For a listen request it also removes the callbacks and releases the waiting
        /// worker.
        /// </summary>
        public void Cancel()
        {
            _cancel = true;
            if (ListenEventHubHelper.IsListenEventHubRequest(_request))
            {
                ListenEventHubHelper.RemoveCallback(_rpcCallbacks);
                // The null check covers an instance on which MakeRequestAsync has not yet created
                // the event.
                _cancelEvent?.Set();
            }
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VantageRpcClientWrapper
    {
        /// <summary>
        /// Returns the client right away, before the request finishes, so script can keep it and
        /// later call Cancel.
        /// </summary>
        public VantageRpcClient MakeRequestAsync(string request, object successCallback, object errorCallback, object progressCallback)
        {
            var result = this.PreprocessRequest(request);

            var rpcClient = new VantageRpcClient();
            rpcClient.MakeRequestAsync(result.Item1, successCallback, errorCallback, progressCallback);

            return rpcClient;
        }

        private void NotifyAutoStartSettingChanged(string payload)
        {
            Task.Run(() =>
            {
                try
                {
                    if (App.IsShuttingDown)
                    {
                        return;
                    }

                    LogUtil.Logger.Info($"NotifyAutoStartSetting: {payload}");
                    var id = WindowsIdentity.GetCurrent().Name.Replace('\\', '-');
                    var rpcClient = new RpcClient($"C04813FE-7B2D-45A4-9CCE-1E2EE78A81E0-{id}");
                    var request = new Request()
                    {
                        Contract = "ObnoRo",
                        Command = "BaiyingAuoStartChanged",
                        Payload = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(new { enable = payload == "1" ? true : false })
                    }.ToJson();

                    rpcClient.MakeRequest(request, null, null);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception while NotifyAutoStartSetting. ErrMsg: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Matches the lowercase fields contract, command and payload, and may start the auto-start
        /// notification before the request is sent. Returns the rewritten JSON and the isForce
        /// flag. On a parse error it returns the original request unchanged, with isForce false.
        /// </summary>
        private ValueTuple<string, bool> PreprocessRequest(string request) 
        {
            bool isForce = false;
            try
            {
                JObject jObject = JObject.Parse(request);
                if (jObject["contract"]?.ToString() == "Vantage.UpdateUI")
                {
                    // add app folder in payload for Vantage.UpdateUI/NeedRefresh contract
                    if (jObject["command"]?.ToString() == "NeedRefresh")
                    {
                        // Replaces the whole payload with the folder path, and drops whatever
                        // payload the caller sent.
                        jObject["payload"] = GarneVel.Utilities.WebView2RequestInterceptor.GetInstance().CurrentUsingFolder;
                    }
                }

                if (jObject["contract"]?.ToString() == "SettingsContract")
                {
                    if (jObject["command"]?.ToString() == "AutoStartOnBoot")
                    {
                        NotifyAutoStartSettingChanged(jObject["payload"]?.ToString());
                    }
                }

                if (jObject.ContainsKey("isForce"))
                {
                    // A null isForce value reads as false. The field is removed so that the
                    // request forwarded on no longer carries it.
                    isForce = jObject["isForce"]?.ToObject<bool>() ?? false;
                    jObject.Remove("isForce");
                }

                // Always set, and it overwrites any clientId the caller supplied.
                jObject["clientId"] = "Baiying";

                return new ValueTuple<string, bool>(jObject.ToString(), isForce);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while PreprocessRequest. ErrMsg: {ex.Message}");
            }

            return new ValueTuple<string, bool>(request, isForce);
        }


        private bool IsBaiyingContract(string request)
        {
            try
            {
                var req = JObject.Parse(request);
                // True only when targetaddin equals ValdeRel. A parse error is logged and counts
                // as false.
                if (req["targetaddin"]?.ToString() == "ValdeRel")
                {
                    //it's the case that Vantage main widget send the request to Baiying widget
                    LogUtil.Logger.Info($"The contract is for baiying {req["contract"]?.ToString()}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while CheckContract for BY. ErrMsg: {ex.Message}");
            }

            return false;
        }

    }
}
