/*
 * Serves system-update requests and system events for the addin through one lazily created
 * instance that owns a SystemUpdateAgent. Most request handlers take a JSON payload, a session id,
 * a client id and an optional progress callback, deserialize the payload into a typed request,
 * call the agent, and wrap the agent's result as JSON in a ValueSet Response with ErrorCode 0.
 * Many handlers hand off to a private Task-returning helper and block on its Result, so the
 * caller's thread waits until the work ends. Before any handler runs, the constructor registers
 * the addin in the registry, reloads policy and schedule subscriptions, and checks data folder
 * permissions. Event callbacks for schedules, registry changes, logins, addin launch and dock
 * connections use the same agent.
 */
using Tvsu.Logic.Common.Define;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using GarneVel.SystemUpdateAddin.UWP.Common;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using LogUtil = Evritra.VantageService.Utilities;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;
using ProcessUtil = Evritra.VantageService.Utilities.ProcessUtil;
using EventHub = Evritra.VantageService.Utilities.EventHub;
using System;
using System.Collections.Concurrent;
using Tvsu.Util;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.SystemUpdateAddin.Dock;
using Evritra.VantageService.Utilities.Addin;
using Common.AddinSettings;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Tvt.Util;
using Tvt.Util.Enum;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.IgnoredUpdates;
using System.Collections.Generic;
using Tvsu.Util.Security;
using Evritra.VantageService.Utilities.Security;
using Tvsu.Engine;
using System.Text.RegularExpressions;
using Evritra.CertificateValidation;
using System.Windows.Forms;
using Tvtag.Global.MetricRequester;
using GarneVel.SystemUpdateAddin.GeneralService;
using System.IO;
using System.Reflection;
using Common.AddinSettings.Utils;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation.Collections;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Singleton. The constructor is private and GetInstance reads the Lazy field, so every request
    /// handler and event callback works against one shared agent.
    /// </summary>
    public class RequestResponder
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs this factory at most once, even
        /// when several threads call GetInstance at the same time. The constructor catches its own
        /// exceptions, so the factory does not throw and the instance exists even when setup steps
        /// failed.
        /// </summary>
        private static Lazy<RequestResponder> _instance = new Lazy<RequestResponder>(() =>
        {
            return new RequestResponder();
        });
        private const int MAX_ALIVE_MINUTES = 180;
        /// <summary>
        /// Does the work for every handler. It is assigned in the constructor and stays null if
        /// UnRegisterNetworkEvent or the agent's own constructor threw before the assignment.
        /// </summary>
        private readonly SystemUpdateAgent _systemUpdateAgent;

        /// <summary>The agent the handlers run on (the dock handler's wrapper reaches it).</summary>
        internal SystemUpdateAgent Agent => _systemUpdateAgent;

        /// <summary>
        /// Shared reply for payloads that deserialize to null: ErrorCode 1 and no payload. Every
        /// caller receives this same object, so code that receives it must not change its fields.
        /// </summary>
        static readonly Response InvalidParamResponse = new Response
        {
            ErrorCode = 1,
            ErrorDesc = "Parameter is invalid.",
            Type = ResponseType.ValueSet,
        };

        /// <summary>
        /// Key under which WriteAddinExistRegistry records that the addin is present. The path
        /// carries its hive prefix, in the same form as the other RegistryHelper paths in this
        /// class.
        /// </summary>
        private const string _PluginApplicableRegPath = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// P/Invoke to the Kernel32 export that reports whether the Windows out-of-box experience
        /// has finished. Do_AutoUpdate uses the out value to choose the synchronous or the
        /// asynchronous auto-update path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern bool OOBEComplete(out bool isOobeComplete);

        /// <summary>
        /// Serializes policy reloads started by registry change events that arrive on different
        /// threads. The constructor's call to UpdateADPolicySettings does not take this lock.
        /// </summary>
        private object registryChangeLock = new object();

        /// <summary>
        /// Setup runs in a fixed order: registry presence flag, network event unregistration, agent
        /// creation, policy and schedule refresh, then the folder permission check. The last two
        /// steps use the agent, so they must stay after it is created. One catch covers the whole
        /// sequence. A throw stops the remaining steps, is logged at Info level and reported as an
        /// exception metric, and the instance is still returned.
        /// </summary>
        private RequestResponder()
        {
            try
            {
                WriteAddinExistRegistry();
                UnRegisterNetworkEvent();
                _systemUpdateAgent = new SystemUpdateAgent();
                UpdateADPolicySettings();
                // CheckDataFolderPermission rethrows failures as a wrapped exception, which lands
                // in the catch below.
                CheckDataFolderPermission();
            }
            catch (Exception ex)
            {
                var info = string.Format("Exception while creating a RequestReponder:  \r\n exception info:{0}", ex.ToString());
                LogUtil.LogUtil.Logger.Info(info);
                // The metric reason carries the full ToString text of the exception, including its
                // stack trace.
                SendRequestReponderExceptionMetric("SUAddin - RequestReponder: General Exception - " + info);
            }
        }

        /// <summary>
        /// For Windows Plugin Registration.
        /// </summary>
        private void WriteAddinExistRegistry()
        {
            LogUtil.LogUtil.Logger.Info("WriteAddinExitRegistry...");
            // Writes ZenviDexExist = "true" as REG_SZ only when QueryValue finds no value. An
            // existing value is left as it is, whatever it holds. Registry errors are logged and
            // swallowed, so the constructor goes on to the next setup step.
            try
            {
                RegistryHelper registryHelper = new RegistryHelper();

                // Check if target registry key has been created.
                if (registryHelper.QueryValue(_PluginApplicableRegPath, "ZenviDexExist", false) == null)
                {
                    registryHelper.WriteValue(_PluginApplicableRegPath, "ZenviDexExist", "true", false,
                        RegistryValueType.REG_SZ);
                }

                // Logged both when the value was just written and when it was already present.
                LogUtil.LogUtil.Logger.Info("ZenviDexExist key was created in registry on " +
                                            _PluginApplicableRegPath);
            }
            catch (Exception e)
            {
                LogUtil.LogUtil.Logger.Info("When WriteAddinExitRegistry got exception:" + e.Message);
            }
        }
        /// <summary>
        /// Builds subscription arguments for the network-connected and IP-updated triggers and asks
        /// the event hub to unregister them. Exceptions are not caught here; they reach the
        /// constructor's catch and skip agent creation.
        /// </summary>
        private void UnRegisterNetworkEvent()
        {
            NetworkEventSubArgs networkEventSubArgs = new NetworkEventSubArgs();
            //Wifi connected
            networkEventSubArgs.Triggers = new[] { NetworkChangeTrigger.NetwConnected, NetworkChangeTrigger.IpUpdated };

            EventHub.EventHelper.UnRegisterEvent(networkEventSubArgs);
        }

        /// <summary>
        /// The first caller creates the instance and waits through the full constructor setup.
        /// Later callers get the same object.
        /// </summary>
        public static RequestResponder GetInstance()
        {
            return _instance.Value;
        }

        #region Request Handling

        /// <summary>
        /// Launches a UWP application by the package family name given in the payload.
        /// </summary>
        /// <param name="payload">Json object holding the package family name.</param>
        /// <param name="SessionId">Session ID for tracking the current session.</param>
        /// <param name="clientId">Client ID identifying the calling application.</param>
        /// <param name="progressCallback">Callback for progress notifications.</param>
        /// <returns>Response container indicating success or failure of the launch operation.</returns>
        public Response LaunchUwp(string payload, uint SessionId, string clientId, Action<Response> progressCallback)
        {
            // Stays null, and is returned as null, when the payload is not a JSON object, lacks
            // familyName, or the agent throws, because the catch only logs. A launch that returns
            // false still gets ErrorCode 0; the outcome is in ErrorDesc, "Succeed" or "Failed".
            Response response = null;
            try
            {
                // Extract the package family name from the incoming request payload
                var launchInfo = JObject.Parse(payload);
                
                if (launchInfo != null)
                {
                    // The JObject indexer returns null for a missing key, and ToString on that
                    // null throws, so the catch leaves the response null. Example:
                    // {"familyName":"App_abc"} passes "App_abc" to the agent.
                    string launchUri = launchInfo["familyName"].ToString();
                    
                    var launchSuccess = _systemUpdateAgent.LaunchUwp(launchUri);

                    // Create the response container indicating success or failure
                    response = new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = launchSuccess ? "Succeed" : "Failed",
                        Payload = string.Empty,
                        Type = ResponseType.ValueSet
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        public Response RebootNow(string payload, uint SessionId, string clientId, Action<Response> progressCallback)
        {
            // Ignores the payload and ids and asks Windows to restart right away. ErrorCode is 0
            // whether or not the restart call succeeded; ErrorDesc carries the result, and an
            // exception leaves the response null.
            Response response = null;
            try
            {
                bool restartResult = ExitWindows.RestartSystem();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = restartResult ? "Succeed" : "Failed",
                    Payload = string.Empty,
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception when calling rebootnow. ErrMsg: " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// GetCapability request handling.
        /// Gets SystemUpdate capabilities from the addin.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetCapability(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // The metrics preference is set inside the try, so a failure there also leaves the
            // response null, and the capabilities are not read.
            Response response = null;
            try
            {
                // Set metrics preference at the beginning of the operation
                _systemUpdateAgent.SetMetricsPreference();
                
                CapabilityResponse result = _systemUpdateAgent.GetCapabilities();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// SetUNCCredential request handling.
        /// Set UNC credential for the addin.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response SetUNCCredential(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                // If FromJson returns null, the shared InvalidParamResponse goes back and the
                // agent is not called. If FromJson throws, the catch leaves the response null.
                // Most payload-taking handlers below follow this same pattern.
                SetUNCCredentialRequest request = SerializeUtil.Serialization<SetUNCCredentialRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }
                SetUNCCredentialResponse result = _systemUpdateAgent.SetUNCCredential(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// GetCriticalUpdateNumber request handling.
        /// Get critical update numbers info.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetCriticalUpdateNumber(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // Blocks the request thread until the async helper finishes. The helper catches its
            // own exceptions, so Result yields its Response, or null, without throwing. The
            // metrics call sits outside any try, so an exception from it does reach the caller.
            return Get_CriticalUpdateNumber(payload).Result;
        }

        /// <summary>
        /// GetUpdateParameters request handling.
        /// Gets SUA application identifiers.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetUpdateParameters(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // The helper runs synchronously and returns Task.FromResult, so Result does not wait.
            // It holds the parameters response, or null after a logged exception.
            return Get_UpdateParameters().Result;
        }

        /// <summary>
        /// GetUpdateHistory request handling.
        /// Gets update history.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetUpdateHistory(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Also a completed task: Result returns at once with the history response or null.
            return Get_UpdateHistory().Result;
        }
        
        /// <summary>
        /// GetMostRecentUpdateInfo request handling.
        /// Gets most recent update information.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetMostRecentUpdateInfo(string payload, uint sessionId, string clientId,
            Action<Response> progressCallback = null)
        {
            // Same synchronous shape: Result holds the most recent update info or null.
            return Get_MostRecentUpdateInfo().Result;
        }

        /// <summary>
        /// SetProxy request handling.
        /// Set system update proxy configuration.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response SetProxy(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set_Proxy returns a Response directly, with no task around it.
            return Set_Proxy(payload);
        }

        /// <summary>
        /// GetDockInfo request handling.
        /// Get information on the connected dock with latest firmware details.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetDockInfo(string payload, uint sessionId, string clientId, Action<Response> progressCallback)
        {
            // Hands the raw payload string to the agent without deserializing it here, so there is
            // no InvalidParamResponse path. Any checking of the input is left to the agent. An
            // exception leaves the response null and logs the payload.
            Response response = null;
            try
            {
                DockInfoResponse result = _systemUpdateAgent.GetDockInfo(payload);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// GetAvailableFirmware request handling.
        /// Gets available firmware updates.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetAvailableFirmware(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // Uses the same search helper as GetAvailableUpdates but with ExecuteType.Slim. There
            // is no deferral check, so cloud clients can call this while a deferral task exists.
            return Get_AvailableUpdates(payload, sessionId, ExecuteType.Slim, progressCallback).Result;
        }
        /// <summary>
        /// GetAvailableUpdates request handling.
        /// Gets available updates.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetAvailableUpdates(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // The refusal applies only when the client id is a cloud client id and the agent
            // reports both that a deferral task exists and that IsDeferTaskCreatedByLDM holds.
            // Other clients go straight to the search.
            bool isCloudClientId = EnvironmentUtilities.ClientItems.ContainsCloudClientId(clientId);
            if (isCloudClientId && _systemUpdateAgent.IsDeferTaskExist() && _systemUpdateAgent.IsDeferTaskCreatedByLDM())
            {
                // ErrorCode 2 with a null payload tells the caller the search was refused. The
                // metrics preference is not set on this path.
                Response deferRes = new Response()
                {
                    ErrorCode = 2,
                    ErrorDesc = "There's a deferral task, cannot process any checking or installing request.",
                    Type = ResponseType.ValueSet,
                    Payload = null
                };
                return deferRes;
            }

            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // The helper stores ExecuteType.Query in EnvironmentUtilities.ExecuteType before
            // parsing the payload, then also passes it to the agent.
            return Get_AvailableUpdates(payload, sessionId, ExecuteType.Query, progressCallback).Result;
        }

        /// <summary>
        /// ControlUpdateProgress request handling.
        /// PAUSE, RESUME or CANCEL a download (if download is in progress).
        /// CANCEL An installation (if installation is in progress)
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response ControlUpdateProgress(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // The agent handles the pause, resume or cancel request synchronously, and the helper
            // returns a completed task.
            return Do_ControlUpdateProgress(payload).Result;
        }

        /// <summary>
        /// DoDownloadAndInstallUpdates request handling.
        /// install/download/download and install updates.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response DoDownloadAndInstallUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            //  a timer to keep the plugin alive
            AddinEnvironment.RequestKeepAlive();

            // Tells the forwarding task to stop once the install work has returned. This thread
            // writes the captured local and the task's loop reads it.
            bool running = true;

            // Progress from the agent is queued here instead of being sent straight to the caller.
            // The agent's call returns as soon as the item is enqueued, and the caller's callback
            // runs on one background thread in enqueue order.
            ConcurrentQueue<Response> progressQueue = new ConcurrentQueue<Response>();
            // Forwarding loop. It keeps spinning while running is true and drains what is left
            // after running turns false. The outer loop has no delay, so it polls without pause
            // until the work finishes.
            var queueToProgressTask = Task.Run(() =>
            {
                try
                {
                    // Checking IsEmpty after running turns false means items queued just before
                    // the stop signal are still delivered.
                    while (running || !progressQueue.IsEmpty)
                    {
                        // The inner loop empties the queue in FIFO order before the outer
                        // condition is tested again.
                        while (progressQueue.TryDequeue(out Response queuedResponse))
                        {
                           // If progressCallback is null or throws, the exception leaves the loop
                           // through the empty catch below. Later progress is then not delivered,
                           // while this method still finishes and returns.
                           progressCallback.Invoke(queuedResponse);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });

            // Given to the agent in place of progressCallback. It only enqueues, so the real
            // callback runs on the forwarding task and not on the agent's threads.
            Action<Response> responseAction = (progress) => { progressQueue.Enqueue(progress); };

            bool isCloudClientId = EnvironmentUtilities.ClientItems.ContainsCloudClientId(clientId);
            Response response;
            // Same deferral refusal as GetAvailableUpdates. The keep-alive and the forwarding task
            // are already running on this path, so they are still stopped below.
            if (isCloudClientId && _systemUpdateAgent.IsDeferTaskExist() && _systemUpdateAgent.IsDeferTaskCreatedByLDM())
            {
                response = new Response()
                {
                    ErrorCode = 2,
                    ErrorDesc = "There's a deferral task, cannot process any checking or installing request.",
                    Type = ResponseType.ValueSet,
                    Payload = null
                };
            }
            else
            {
                // Blocks until download and install end. The helper resets
                // SystemUpdateAgent.IsCheckingOrInstalling on its way out, except when it rejects
                // the payload.
                response = Do_DownloadAndInstallUpdates(payload, SessionId, clientId, responseAction).Result;
            }

            // Must be set before the Wait. If it stayed true, the loop condition would stay true
            // and Wait would never return.
            running = false;
            // Waits until queued progress has been delivered, so the final response does not
            // overtake earlier progress messages.
            queueToProgressTask.Wait();
            // Ends the keep-alive requested at the top. It is reached on both the refusal path and
            // the install path.
            _systemUpdateAgent.CancelKeepAlive();

            return response;
        }

        /// <summary>
        /// GetScheduler request handling.
        /// Gets Auto update Scheduler Information.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetScheduler(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // GetScheduler and GetSchedulerV2 differ only in the filter handed to the agent:
            // MatchForV1 here and MatchForV2 there.
            return Get_Scheduler(ScheduleUpdateFilterType.MatchForV1).Result;
        }

        /// <summary>
        /// GetSchedulerV2 request handling.
        /// Gets Auto update Scheduler Information.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetSchedulerV2(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            return Get_Scheduler(ScheduleUpdateFilterType.MatchForV2).Result;
        }

        /// <summary>
        /// SetScheduler request handling.
        /// Sets Auto update base on given schedule data.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response SetScheduler(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response result;

            _systemUpdateAgent.SetMetricsPreference();
            // SetScheduler and SetSchedulerV2 both run this same helper and request type. Unlike
            // the getters, no version filter is applied.
            result = Set_Scheduler(payload).Result;

            return result;
        }

        /// <summary>
        /// SetSchedulerV2 request handling.
        /// Sets Auto update base on given schedule data.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response SetSchedulerV2(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response result;

            _systemUpdateAgent.SetMetricsPreference();
            result = Set_Scheduler(payload).Result;

            return result;
        }

        /// <summary>
        /// Get_Status request handling.
        /// Gets the status of search/download/install/reboot.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetStatus(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // The session id and progress callback go through to the agent's status call. The
            // request thread blocks until the call completes.
            return Get_Status(payload, sessionId, progressCallback).Result;
        }

        /// <summary>
        /// GetIgnoredUpdates request handling.
        /// Gets all the updates which have been ignored by the user.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetIgnoredUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // The helper reads the ignored list synchronously and returns a completed task.
            return Get_IgnoredUpdates().Result;
        }

        /// <summary>
        /// GetFreeDiskSpace request handling.
        /// Gets the free disk space.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response GetFreeDiskSpace(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // Calls the public async helper without a progress callback, so the agent receives
            // null, then blocks on the task.
            var task = Get_FreeDiskSpace();
            return task.Result;
        }

        /// <summary>
        /// SetIgnoredUpdates request handling.
        /// Sets or removes a single update to be ignored in a search by users.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response SetIgnoredUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // On an exception Set_IgnoredUpdates returns null, while Set_IgnoredDriver returns an
            // error Response.
            return Set_IgnoredUpdates(payload);
        }

        /// <summary>
        /// Set single or multiple driver to ignored state
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object or null. </returns>
        public Response SetIgnoredDriver(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Set metrics preference at the beginning of the operation
            _systemUpdateAgent.SetMetricsPreference();
            
            // Unlike Set_IgnoredUpdates, an exception here yields ErrorCode 1 with the exception
            // message instead of null.
            return Set_IgnoredDriver(payload);
        }

        /// <summary>
        /// InsertHistoryItems request handling.
        /// Insert history items.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response InsertHistoryItems(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                InsertHistoryItemsRequest request = SerializeUtil.Serialization<InsertHistoryItemsRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // The agent returns an UpdateHistory, not a per-item result, and that object is
                // serialized as the payload the caller receives.
                UpdateHistory result = _systemUpdateAgent.InsertUpdateHistoryItems(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// DeleteHistoryItems request handling.
        /// Delete history items.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response DeleteHistoryItems(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                DeleteHistoryItemsRequest request = SerializeUtil.Serialization<DeleteHistoryItemsRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // Delete mirrors insert: the UpdateHistory the agent returns becomes the payload.
                UpdateHistory result = _systemUpdateAgent.DeleteUpdateHistoryItems(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Do_ExitWindows request handling.
        /// Exit windows.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response Do_ExitWindows(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                ExitWindowsRequest request = SerializeUtil.Serialization<ExitWindowsRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // Unlike RebootNow, which calls ExitWindows.RestartSystem directly, this path
                // passes a typed request to the agent and returns the agent's response.
                ExitWindowsResponse result = _systemUpdateAgent.DoExitWindows(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Do_UnloadPlugin request handling.
        /// Unload SystemUpdate plugin.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns> Response object. </returns>
        public Response Do_UnloadPlugin(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // The success response is built only after UnloadAddin(true) returns. On failure
            // ErrorCode is still 0, so callers tell the cases apart by ErrorDesc "Failed" and the
            // exception message in Payload.
            Response response = null;
            try
            {
                _systemUpdateAgent.UnloadAddin(true);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = string.Empty,
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception e)
            {
                LogUtil.LogUtil.Logger.Error($"Throws exception when handling the Do-UnloadPlugin Request");
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Failed",
                    Payload = e.Message,
                    Type = ResponseType.ValueSet
                };
            }
            
            return response;
        }

        public Response DoDownloadAndInstallApplication(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // A new ContractAgent is made for each call. The download runs with
            // CancellationToken.None, so it cannot be cancelled through this entry point. Its
            // Response is returned as it is, with no local try/catch.
            ContractAgent contractAgent = new ContractAgent();

            return contractAgent.DoDownloadCommonApplication(payload, progressCallback, CancellationToken.None);
        }

        #endregion

        #region Payload Handling


        /// <summary>
        /// Do_ControlUpdateProgress request handling.
        /// PAUSE, RESUME or CANCEL a download (if download is in progress).
        /// CANCEL An installation (if installation is in progress)
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Task<Response> Do_ControlUpdateProgress(string payload)
        {
            // Synchronous body wrapped in Task.FromResult. An invalid payload yields
            // InvalidParamResponse, and an exception yields a completed task that holds null.
            Response response = null;
            try
            {
                ControlUpdateRequest request = SerializeUtil.Serialization<ControlUpdateRequest>.FromJson(payload);
                if (request == null)
                {
                    return Task.FromResult(InvalidParamResponse);
                }

                ControlUpdateResponse result = _systemUpdateAgent.SystemUpdate_ControlUpdateProgress(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Awaits the agent's critical-update count, so the public wrapper's Result blocks until
        /// that call finishes.
        /// </summary>
        private async Task<Response> Get_CriticalUpdateNumber(string payload)
        {
            Response response = null;
            try
            {
                CriticalUpdateRequest request = SerializeUtil.Serialization<CriticalUpdateRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }
                CriticalUpdateNumberResponse result = await _systemUpdateAgent.GetCriticalUpdateNumber(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// GetUpdateParameters request handling.
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_UpdateParameters()
        {
            Response response = null;
            try
            {
                // Needs no payload. The agent's parameters are serialized as they are.
                UpdateParameters result = _systemUpdateAgent.GetUpdateParameters();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }
        
        /// <summary>
        /// GetUpdateHistory request handling.
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_UpdateHistory()
        {
            Response response = null;
            try
            {
                // GetUpdateRecord supplies the stored history; no request is parsed.
                UpdateHistory result = _systemUpdateAgent.GetUpdateRecord();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Get_MostRecentUpdateInfo request handling.
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_MostRecentUpdateInfo()
        { 
            Response response = null;
            try
            {
                var result = _systemUpdateAgent.GetMostRecentUpdateInfo();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Set_Proxy request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Response Set_Proxy(string payload)
        {
            Response response = null;
            try
            {
                // On an exception, the log line here omits the payload, unlike the helpers that
                // log it.
                SetProxyRequest request = SerializeUtil.Serialization<SetProxyRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                SetProxyResponse result = _systemUpdateAgent.SystemUpdate_SetProxy(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Get_AvailableUpdates request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="executeType"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<Response> Get_AvailableUpdates(string payload, uint sessionId, Tvt.Util.Enum.ExecuteType executeType, Action<Response> progressCallback = null)
        {
            // Starts as an empty result and is replaced by the agent's result when a search
            // actually runs.
            UpdateInformationResponse result = new UpdateInformationResponse();
            // Written before the payload is parsed, so even a request rejected as invalid leaves
            // the shared ExecuteType set to this call's value, Slim or Query.
            EnvironmentUtilities.ExecuteType = executeType;
            try
            {
                UpdateInformationRequest request = SerializeUtil.Serialization<UpdateInformationRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // SUMessageBox.exe is looked up next to this assembly. The badge-clearing step is
                // skipped unless FileValidator reports the file as Trusted.
                string exeFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SUMessageBox.exe";

                // Notify the SU UWP app to clear the badge.
                if (FileValidator.GetTrustStatus(exeFilePath) == TrustStatus.Trusted)
                {
                    // The using block disposes the launcher after the helper process has exited.
                    using (ProcessUtil.ProcessLauncher launcher = new ProcessUtil.ProcessLauncher())
                    {
                        SUMessageBox.SUMessageBoxRequest clearBadgesRequest = new SUMessageBox.SUMessageBoxRequest();
                        // The helper process receives one app-service command, ClearBadges.
                        clearBadgesRequest.AppServiceRequest = new ValueSet()
                        {
                            { "Command", "ClearBadges" }
                        };

                        // Reset the stored badge status.
                        new RegistryHelper().WriteValue(@"HKLM\SOFTWARE\WOW6432Node\Evritra\SystemUpdateAddin", "BadgeStatus", "none", false, RegistryValueType.REG_SZ);

                        // ToJson yields a JSON string. Serializing that string again wraps it in
                        // quotes and escapes it, so it can be passed as one argument string. The
                        // Replace calls then undo the extra backslash before n and r. Example:
                        // ToJson output holding the two characters \n becomes \\n after
                        // SerializeObject, and Replace turns it back into \n.
                        var encodedJson = JsonConvert.SerializeObject(clearBadgesRequest.ToJson()).Replace(@"\\n", @"\n").Replace(@"\\r", @"\r");

                        // The search waits for the helper process to exit before it starts; the
                        // exit code is only logged.
                        var pclientMessageBox = launcher.LaunchUserProcess(exeFilePath, encodedJson, null, true, false);
                        var messageBoxAppHandle = pclientMessageBox.Handle;
                        pclientMessageBox.WaitForExit();
                        LogUtil.LogUtil.Logger.Info($"Sent ClearBadges request, exit code: {pclientMessageBox.ExitCode}.");
                    }
                }

                // When the agent reports that another instance is already running, no new search
                // starts. The caller gets a successful, empty update list, the agent sends
                // progress about the running instance through the callback, and a metric is
                // recorded. The running flag is not touched on this path.
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    LogUtil.LogUtil.Logger.Info(string.Format($"Get_AvailableUpdates instances is running!"));
                    // Status holds the numeric value of ResultStatus.Successful, as a string.
                    result.Status = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.Successful).ToString();
                    result.UpdateInfo = new UpdateInformation[] { };
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(progressCallback, SystemUpdateAgent.MSG_TYPE.GetAvailableUpdate);
                    // The text is the Completed constant followed by "-rc=" and the lower-cased
                    // enum name, ending in "-rc=successful".
                    string exceptionInfo = MetricEventFactory.Constants.TaskResult.Completed + "-rc=" + Tvsu.Logic.ProgressThread.ResultStatus.Successful.ToString().ToLower();
                    NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams()
                    {
                        ExceptionInfo = "Manual check for updates exception:" + exceptionInfo
                    });
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = result.ToJson(),
                        Type = ResponseType.ValueSet,
                    };
                }
                // Set the LaunchMode
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.ManuallyLaunched.ToString();
                // The task-list record for this session is created before the search so
                // SetCheckForUpdatesResult below has one to update. The schedule status manager is
                // then told that a manual search began.
                UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeManualSearch(sessionId);
                ScheduleUpdateStatusManager.Instance.OnMannualSearchStarted();

                // The agent reports search progress through progressCallback. executeType is
                // passed again, alongside the static set above.
                result = await _systemUpdateAgent.SystemUpdate_GetAvailableUpdates(request, progressCallback, executeType);
                // Bookkeeping after the search, in this order: store the result, set the stage to
                // Idle, send a None status response, then clear the running flag. These steps run
                // only when the search returns without throwing; an exception skips all of them,
                // including the flag reset.
                UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(TranslateToCheckForUpdatesResult(result));
                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.Idle);
                _systemUpdateAgent.SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.None, string.Empty, null);
                _systemUpdateAgent.Set_IsInstancesRunning(false);
            }
            catch (Exception ex)
            {
                // Unlike most helpers here, failure returns ErrorCode 1 with the exception message
                // instead of null.
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
                return new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = ex.Message,
                    Type = ResponseType.ValueSet
                };
            }
            // Every path that reaches here completed the search and reports ErrorCode 0 and
            // "Succeed" with the search result.
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = result.ToJson(),
                Type = ResponseType.ValueSet,
            };
        }

        /// <summary>
        /// Copies Status and UpdateInfo into the task-list result type. A null input yields an
        /// empty CheckForUpdatesResult, not null. The UpdateInfo array is shared by reference, not
        /// copied.
        /// </summary>
        private CheckForUpdatesResult TranslateToCheckForUpdatesResult(UpdateInformationResponse updateInformation)
        {
            CheckForUpdatesResult checkForUpdatesResult = new CheckForUpdatesResult();
            try
            {
                if (updateInformation != null)
                {
                    checkForUpdatesResult.Status = updateInformation.Status;
                    checkForUpdatesResult.UpdateInfo = updateInformation.UpdateInfo;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Info(string.Format("Exception TranslateToUpdateResultList :{0}", ex.ToString()));
            }
            return checkForUpdatesResult;
        }
        /// <summary>
        /// Do_DownloadAndInstallUpdates request handling.
        /// </summary>
        /// <param name="payload"> Json string. </param>
        /// <param name="sessionId">Current caller session id.</param>
        /// <param name="clientId"> Current caller client id.</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<Response> Do_DownloadAndInstallUpdates(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // This default empty result is what the caller gets when an exception interrupts the
            // work before a result is assigned.
            DownloadAndInstallResponse result = new DownloadAndInstallResponse();
            try
            {
                DownloadAndInstallRequest request = SerializeUtil.Serialization<DownloadAndInstallRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }
                // When another instance is running, no install starts. The caller gets a
                // successful, empty result list, and the agent sends progress about the running
                // operation.
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    LogUtil.LogUtil.Logger.Info(string.Format($"Do_DownloadAndInstallUpdates instances is running!"));
                    result.Status = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.Successful).ToString();
                    result.UpdateResultItem = new ResultItem[] { };
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(progressCallback, SystemUpdateAgent.MSG_TYPE.DownloadAndInstall);
                }
                else
                {
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.ManuallyLaunched.ToString();
                    // Only Item1 of the returned tuple is used. A null tuple makes result null,
                    // and then the payload below is null too.
                    var currentResultAndStatus = await _systemUpdateAgent.DownloadAndInstallUpdatesAndHandleResult(request, sessionId, clientId, progressCallback, null, true);
                    result = currentResultAndStatus?.Item1;
                }

            }
            catch (Exception ex)
            {
                // Errors are logged at Info level and swallowed, so the method still reports
                // Succeed.
                LogUtil.LogUtil.Logger.Info(string.Format("An unknown error occurred in DownloadAndInstallUpdates Time!{0}", ex));
            }

            // ErrorCode 0 and "Succeed" are returned whether the work ran, was skipped because an
            // instance was running, or threw. Callers read the outcome from the payload.
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = result?.ToJson(),
                Type = ResponseType.ValueSet,
            };

            // Clears the shared static flag on every path that reaches this point, including the
            // running-instance and exception paths. An invalid-payload return leaves the flag as
            // it was.
            SystemUpdateAgent.IsCheckingOrInstalling = false;
            return response;
        }

        /// <summary>
        /// Get_Scheduler request handling.
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_Scheduler(ScheduleUpdateFilterType filterType)
        {
            Response response = null;
            try
            {
                // The agent applies filterType when building the schedule response.
                ScheduleResponse result = _systemUpdateAgent.SystemUpdate_GetUpdateSchedule(filterType);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        ///  Set_Scheduler request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Task<Response> Set_Scheduler(string payload)
        {
            Response response = null;
            try
            {
                SetScheduleRequest request = SerializeUtil.Serialization<SetScheduleRequest>.FromJson(payload);
                if (request == null)
                {
                    return Task.FromResult(InvalidParamResponse);
                }

                // The agent applies the new schedule and returns a ScheduleResponse, which is
                // serialized as the payload.
                ScheduleResponse result = _systemUpdateAgent.SystemUpdate_SetUpdateSchedule(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }
        
        /// <summary>
        /// Get_Status request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<Response> Get_Status(string payload, uint sessionId, Action<Response> progressCallback = null)
        {
            Response response = null;
            try
            {
                SystemUpdateStatusRequest request = SerializeUtil.Serialization<SystemUpdateStatusRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // Awaited, so the agent's status work, which receives progressCallback, completes
                // before the response is built.
                SystemUpdateStatusResponse result = await _systemUpdateAgent.SystemUpdate_GetStatus(request, sessionId, progressCallback);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }
        
        /// <summary>
        /// Check Directory Permission.
        /// </summary>
        private void CheckDataFolderPermission()
        {
            // Any failure is rethrown as a plain Exception with a prefixed message, keeping only
            // the original message text. The constructor's catch then logs it and sends a metric.
            try
            {
                _systemUpdateAgent.CheckDirectoryPermission();
            }
            catch (Exception ex)
            {
                throw new Exception("SUAddin - Exception while checking data folder permission. Message: " + ex.Message);
            }
        }

        private void UpdateADPolicySettings()
        {
            // Three steps in a fixed order: reload AD policy, refresh the run-once scheduled task
            // status, then recreate the schedule subscription. A throw in one step skips the rest
            // and is logged as a warning, so the constructor and the registry-change handler carry
            // on. The last step needs the agent, which is why the constructor calls this only
            // after creating it.
            try
            {
                ADPolicyAgent.UpdatePolicy();
                ConfigScheduleTaskSubscription.UpdateRunOnceScheduledTaskStatus();
                _systemUpdateAgent.CreateScheduleSubscription();
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Warn("SUAddin - Exception while updating ad policy settings. Message: " + ex.Message);
            }
        }

        #endregion

        #region Event Callback
        public void OnScheduleEvent(ScheduleEventArgs eventArgs)
        {
            // Returns at once, before logging the task name, when
            // IsUnSupportSystemUpdteByHypothesis is true.
            if (_systemUpdateAgent.IsUnSupportSystemUpdteByHypothesis())
            {
                LogUtil.LogUtil.Logger.Info("OnScheduleEvent hypothesis controls is turn off!");
                return;
            }

            LogUtil.LogUtil.Logger.Info($"OnScheduleEvent start, ScheduleEventArgs:{eventArgs.TaskName}");
            // Fire-and-forget: the handler returns before the scheduled work finishes. The task is
            // not awaited, so its exceptions are not observed here.
            Task.Run(() =>
            {
                return _systemUpdateAgent.OnScheduleEvent(eventArgs.TaskName);
            });
        }

        public void OnRegistryChangeEvent(RegistryChangeEventArgs eventArgs)
        {
            // Registry key path contains Hive name, needs trimming.
            string keyPath = eventArgs.KeyPath.Substring(eventArgs.KeyPath.IndexOf('\\') + 1);

            // Example: KeyPath "HKEY_LOCAL_MACHINE\SOFTWARE\Policies\X" becomes
            // "SOFTWARE\Policies\X". A path with no backslash gives IndexOf -1, so Substring(0)
            // keeps the whole path.
            LogUtil.LogUtil.Logger.Info($"OnRegistryChangeEvent start! RegistryChangeEventArgs:{keyPath}");

            // Compared without regard to case against the two policy keys. Changes to any other
            // key are only logged.
            if (keyPath.ToLowerInvariant() == ADPolicyAgent.strADPolicyRegistryKey.ToLowerInvariant()
                || keyPath.ToLowerInvariant() == ADPolicyAgent.strCommercialADPolicyRegistryKey.ToLowerInvariant())
            {
                // The lock lets only one reload run at a time when several change events arrive
                // together.
                lock (registryChangeLock)
                {
                    UpdateADPolicySettings();

                }
            }

            LogUtil.LogUtil.Logger.Info(string.Format($"OnRegistryChangeEvent end!"));
        }

        /// <summary>
        /// When user's logged in, restart the schedule task.
        /// </summary>
        public void OnUserLoginEvent()
        {
            if (_systemUpdateAgent.IsUnSupportSystemUpdteByHypothesis())
            {
                LogUtil.LogUtil.Logger.Info("OnUserLoginEvent hypothesis controls is turn off!");
                return;
            }


            LogUtil.LogUtil.Logger.Info("OnUserLoginEvent start!");
            // Set metrics preference
            _systemUpdateAgent.SetMetricsPreference();
            // The subscription is created synchronously, before the login work is queued, so it
            // already exists when that task starts.
            _systemUpdateAgent.CreateScheduleSubscription();

            // Fire-and-forget, as in OnScheduleEvent; the login work's exceptions are not observed
            // here.
            Task.Run(() =>
            {
                return _systemUpdateAgent.OnUserLoginEvent();
            });
        }

        /// <summary>
        /// Unlike the login and schedule handlers, this one does not check the hypothesis switch.
        /// It only refreshes the metrics preference and the schedule subscription.
        /// </summary>
        public void OnLaunchSystemUpdateAddinEvent()
        {
            LogUtil.LogUtil.Logger.Info("OnLaunchSystemUpdateAddinEvent start!");
            // Set metrics preference
            _systemUpdateAgent.SetMetricsPreference();
            _systemUpdateAgent.CreateScheduleSubscription();
        }

        /// <summary>
        /// When plugged in the dock
        /// </summary>
        public void OnDeviceChangeEventForDockConnection(DeviceChangeEventArgs eventArgs)
        {
            // New wrappers over the policy agent and the system update agent are built for each
            // device event and passed on to DockAutoUpdate.
            ADPolicyAgentWrapper aDPolicyAgentWrapper =  new ADPolicyAgentWrapper(new RegistryHelper());
            SystemUpdateAgentWrapper systemUpdateAgentWrapper = new SystemUpdateAgentWrapper();

            GetDockUpdatesIfConnected(aDPolicyAgentWrapper, systemUpdateAgentWrapper, eventArgs);

        }

        /// <summary>
        /// Decides from a device event whether a supported dock arrived or left, updates the shared
        /// USBDevInfo state, then runs the dock auto-update and waits for it.
        /// </summary>
        private static void GetDockUpdatesIfConnected(ADPolicyAgentWrapper aDPolicyAgentWrapper, SystemUpdateAgentWrapper systemUpdateAgentWrapper,
            DeviceChangeEventArgs eventArgs)
        {
            string deviceId = "";
            if (!string.IsNullOrEmpty(eventArgs.DeviceName))
            {
                // Pulls the VID/PID part out of the device name. For example, a name containing
                // USB#VID_12AB&PID_34CD#SN01#{...} yields "VID_12AB&PID_34CD". With no match,
                // Value is the empty string. The hex digits may be in either case, but "VID_" and
                // "PID_" must be upper case.
                deviceId = Regex.Match(eventArgs.DeviceName, @"VID_(\d|[A-F]|[a-f])+&PID_(\d|[A-F]|[a-f])+").Value;
            }

            // Device connected is not a dock
            if (!USBDevInfo.Instance.DeviceIsASupportedDock(deviceId))
            {
                LogUtil.LogUtil.Logger.Info("DeviceName: " + eventArgs.DeviceName + ", DeviceId: " + deviceId +
                                 " is not a supported dock");
                return;
            }

            // The removal of the bridge alone does not change the current dock state
            if (deviceId != "VID_17EF&PID_A38F" || eventArgs.Trigger != (uint)DeviceChangeTrigger.REMOVECOMPLETE)
            {
                // Arrival records the id and marks a dock as found; other triggers clear both. The
                // update is skipped only for a REMOVECOMPLETE of VID_17EF&PID_A38F.
                USBDevInfo.Instance.DockIdentifier = eventArgs.Trigger == (uint)DeviceChangeTrigger.ARRIVAL ? deviceId : string.Empty;
                USBDevInfo.Instance.IsDockFound = eventArgs.Trigger == (uint)DeviceChangeTrigger.ARRIVAL;
            }
            // Ids in this list skip serial number extraction, so for them SerialNumber keeps
            // whatever value it had before.
            string[] legacySupportedDockIds = new string[] { "VID_17EF&PID_3083", "VID_17EF&PID_30CF", "VID_17EF&PID_30C9", "VID_17EF&PID_A387" };
            bool isLegacySupported = legacySupportedDockIds.Contains(deviceId);

            if (!isLegacySupported)
            {
                // Extract the serial number from the last segment of the device path before the interface class GUID.
                string tempString = eventArgs.DeviceName.Remove(eventArgs.DeviceName.LastIndexOf("{") - 1);
                // Example: for "...#SN01#{guid}", Remove drops the '#' before "{" and everything
                // after it, leaving "...#SN01", and the text after the last '#' gives "SN01". A
                // name without "{" makes the Remove index negative, and Remove throws.
                USBDevInfo.Instance.SerialNumber = tempString.Substring(tempString.LastIndexOf("#") + 1);            
            }

            LogUtil.LogUtil.Logger.Info("Start Dock auto update.");

            DockAutoUpdate dockAutoUpdate = new DockAutoUpdate(aDPolicyAgentWrapper, systemUpdateAgentWrapper);
            // Runs the async update on the thread pool and blocks with Wait, so the event handler
            // returns only when the dock update ends; a failure reaches the caller as an
            // AggregateException. Removal events also get here, with the trigger passed along.
            Task.Run(() =>
            {
                return dockAutoUpdate.RunAutoUpdateAsync(eventArgs.Trigger);
            }).Wait();
        }

        /// <summary>
        /// Get_IgnoredUpdates request handling.
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_IgnoredUpdates()
        {
            Response response = null;
            try
            {
                // Synchronous read, returned as a completed task.
                IgnoredUpdateResponse result = _systemUpdateAgent.GetIgnoredUpdates();
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Get_FreeDiskSpace request handling.
        /// </summary>
        /// <returns></returns>
        public async Task<Response> Get_FreeDiskSpace(Action<Response> progressCallback = null)
        {
            // Public and awaitable, so a caller can pass a progress callback. The GetFreeDiskSpace
            // handler calls it without one.
            Response response = null;
            try
            {
                FreeDiskSpaceResponse result = await _systemUpdateAgent.GetFreeDiskSpace(progressCallback);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception. ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Set_IgnoredUpdates request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Response Set_IgnoredUpdates(string payload)
        {
            Response response = null;
            try
            {
                SetIgnoredUpdateRequest request = SerializeUtil.Serialization<SetIgnoredUpdateRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                IgnoredUpdateResponse result = _systemUpdateAgent.SetIgnoredUpdates(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Set_IgnoredDriver request handling.
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Response Set_IgnoredDriver(string payload)
        {
            Response response = null;
            try
            {
                IgnoredDriverRequest request = SerializeUtil.Serialization<IgnoredDriverRequest>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                IgnoredDriverResponse result = _systemUpdateAgent.SetIgnoredDriver(request);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }
            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("Got exception with (" + payload + "). ErrMsg: " + ex.Message);
                return new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = ex.Message,
                    Type = ResponseType.ValueSet
                };
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Reports an exception metric tagged with the type "RequestReponder". The constructor uses
        /// it for setup failures.
        /// </summary>
        public void SendRequestReponderExceptionMetric(string reason)
        {
            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams()
            {
                ExceptionInfo = reason,
                ExceptionType = "RequestReponder"
            });
        }

        public Response DoAutoUpdate(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Blocks until the async auto-update completes. Do_AutoUpdate catches its own
            // exceptions, so Result yields the Response or null.
            return Do_AutoUpdate(payload, SessionId, clientId, progressCallback).Result;
        }

        public async Task<Response> Do_AutoUpdate(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            AutoUpdateRequest request = null;
            Response response = null;
            try
            {
                // An empty or null payload skips deserialization and falls through to
                // InvalidParamResponse.
                if(!string.IsNullOrEmpty(payload))
                {
                    request = SerializeUtil.Serialization<AutoUpdateRequest>.FromJson(payload);
                }
                if (request == null)
                {
                    return InvalidParamResponse;
                }
                
                bool isOobeComplete;
                // The bool return value is ignored; only the out flag decides which branch runs.
                OOBEComplete(out isOobeComplete);

                AutoUpdateResponse result;
                // When OOBE is complete, the agent runs the auto-update synchronously; otherwise
                // the async variant is awaited. Either way the response is built from the agent's
                // result.
                if (isOobeComplete)
                {
                    result = _systemUpdateAgent.SystemUpdate_DoAutoUpdate(request, clientId);
                }
                else
                {
                    result = await _systemUpdateAgent.SystemUpdate_DoAutoUpdateAsync(request, clientId);
                }

                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }

            catch(Exception ex)
            {
                // Logs the full exception text and returns null instead of an error Response.
                LogUtil.LogUtil.Logger.Error("DoAutoUpdate exception : " + ex.ToString());
            }

            return response;
        }

        public Response GetGroupPolicyInfo(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Same shape as Do_AutoUpdate but fully synchronous. An empty payload or a null
            // deserialization gives InvalidParamResponse, and an exception leaves the response
            // null.
            GroupPolicyInfoRequest request = null;
            Response response = null;
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    request = SerializeUtil.Serialization<GroupPolicyInfoRequest>.FromJson(payload);
                }
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                GroupPolicyInfoResponse result = _systemUpdateAgent.SystemUpdate_GetGroupPolicyInfo(request);

                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }

            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("GetGroupPolicyInfo exception : " + ex.ToString());
            }

            return response;
        }

        public Response DoRollbackUpdate(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Checks the payload the same way as GetGroupPolicyInfo, then asks the agent to roll
            // back synchronously. Success is ErrorCode 0 with the agent's response as payload, and
            // an exception yields null.
            RollbackUpdateRequest request = null;
            Response response = null;
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    request = SerializeUtil.Serialization<RollbackUpdateRequest>.FromJson(payload);
                }
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                RollbackUpdateResponse result = _systemUpdateAgent.SystemUpdate_DoRollbackUpdate(request);

                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.ValueSet,
                };
            }

            catch (Exception ex)
            {
                LogUtil.LogUtil.Logger.Error("DoRollbackUpdate exception : " + ex.ToString());
            }

            return response;
        }
    }
}
