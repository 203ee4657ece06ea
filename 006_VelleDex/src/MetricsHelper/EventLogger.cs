/*
 * Sends telemetry events to one of two telemetry loggers from a single background worker. The
 * public Log*Event methods build a UserEventObject through EventFactory on a pool task and pass it
 * to the singleton's Log. Log queues the event only if user consent, read from the registry when
 * the singleton is constructed, allowed it. The worker thread takes queued events one at a time
 * and sends events named "ItemLoaded" to the UI metrics logger and all others to the general
 * telemetry logger. Consent is read once, so a later registry change does not affect the running
 * instance.
 */
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using WidgetShared.Utilities;
using static Evritra.VantageService.Utilities.TelemetryClient.TelemetryLogger;

namespace VelleDex.MetricsHelper
{
    public class EventLogger
    {
        /// <summary>
        /// Taken on every read of Instance, not only on first creation.
        /// </summary>
        private static object g_lockObj = new object();

        private static EventLogger g_eventLogger = null;

        /// <summary>
        /// Receives every event except "ItemLoaded", which goes to _uiMetricsLogger.
        /// </summary>
        private readonly TelemetryLogger _telemetryLogger = null;
        private readonly TelemetryLogger _uiMetricsLogger = null;

        //...Thread control.
        private readonly BlockingCollection<UserEventObject> _eventQueue;
        /// <summary>
        /// One-slot semaphore acquired around each take-and-send in the worker loop, so events are
        /// sent one after another.
        /// </summary>
        private readonly SemaphoreSlim _logInSerialSemaphore;
        private Thread _workerThread;
        /// <summary>
        /// Instance passes new CancellationToken(), which can never be cancelled, so this token
        /// never stops the worker.
        /// </summary>
        private CancellationToken _cancellationToken;
        private bool _shouldBeWorking;
        /// <summary>
        /// Set once in the constructor. Both Log and LogEvent check it.
        /// </summary>
        private bool _isAllowCollectMetrics;

        private EventLogger()
        {
            // Null if any step yields null. The same string is given to both telemetry loggers.
            var machinefixVersion = typeof(EventLogger).Assembly?.GetName()?.Version?.ToString();
            _telemetryLogger = new TelemetryLogger("CalmeZo", machinefixVersion, "TELEMETRY_APP_ID");
            _uiMetricsLogger = new TelemetryLogger("CalmeZo", machinefixVersion, "UI_METRICS_APP_ID");
            _logInSerialSemaphore = new SemaphoreSlim(1);
            _eventQueue = new BlockingCollection<UserEventObject>(new ConcurrentQueue<UserEventObject>());
            // Reading consent runs GetUserSID inside an ImpersonateHelper scope.
            _isAllowCollectMetrics = IsAllowCollectMetrics();

        }

        /// <summary>
        /// The first access constructs the instance and starts its worker thread while holding the
        /// lock.
        /// </summary>
        public static EventLogger Instance
        {
            get
            {
                lock (g_lockObj)
                {
                    if (g_eventLogger == null)
                    {
                        g_eventLogger = new EventLogger();
                        g_eventLogger.StartThread(new CancellationToken());
                    }

                    return g_eventLogger;
                }
            }
        }

        public void LogDeviceStatusEvent(string itemName, string itemValue, string itemParent, string issueID = "", string param = "", string appSessionID = "")
        {
            // Fire-and-forget: the task is not kept and every exception is swallowed, so callers
            // never learn of a failure.
            Task test_task = Task.Run(() =>
            {
                try
                {
                    LogUtil.Logger.Info("EventLogger DeviceStatus: itemName=" + itemName + ", itemValue=" + itemValue + ", itemParent=" + itemParent + ", param=" + param);
                    UserEventObject userEvent = EventFactory.CreateDeviceStatusEvent(itemName, itemValue, itemParent, issueID, param, appSessionID);
                    // Goes through Instance; with a private constructor, that is the same object
                    // whenever this method is reached on it.
                    Instance.Log(userEvent);
                }
                catch (Exception)
                {
                }
                return;
            });
        }

        public void LogItemLoadedEvent(string _issueId, string _action, string _param, string _ItemParent)
        {
            Task test_task = Task.Run(() =>
            {
                try
                {
                    LogUtil.Logger.Info("EventLogger ItemLoaded: issueId=" + _issueId + ", action=" + _action + ", param=" + _param + ", ItemParent=" + _ItemParent);
                    UserEventObject userEvent = EventFactory.CreateItemLoadedEvent(_issueId, _action, _param, _ItemParent);
                    Instance.Log(userEvent);
                }
                catch (Exception)
                {
                }
                return;
            });
        }

        /// <summary>
        /// Starts a dedicated background thread. Because IsBackground is set, the thread does not
        /// keep the process alive while it waits in Take.
        /// </summary>
        private void StartThread(CancellationToken cancelToken)
        {
            LogUtil.Logger.Info("EventLogger: Worker requested to start");

            try
            {
                _shouldBeWorking = true;
                _cancellationToken = cancelToken;

                // The lambda captures the token passed in, not the field, so later changes to
                // _cancellationToken do not reach the loop.
                _workerThread = new Thread(() => { LogOnADifferentThread(cancelToken); })
                {
                    Name = "MachineFixEventLoggerThread",
                    IsBackground = true
                };
                _workerThread.Start();
                LogUtil.Logger.Info("EventLogger: Worker start complete");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: Exception while starting or resuming. Msg: " + ex.Message);
            }
        }

        private void Log(UserEventObject userEvent)
        {
            try
            {
                // A null event or blank name throws, the catch below logs the error, and the event
                // is dropped.
                if (userEvent == null || String.IsNullOrWhiteSpace(userEvent.EventName))
                {
                    throw new ArgumentNullException($"EventLogger: The MachineFix Telemetry was null. Event: {userEvent}, Name: {userEvent?.EventName}");
                }
                LogUtil.Logger.Info($"EventLogger: isAllowCollectMetrics = {_isAllowCollectMetrics}");
                // Without consent the event is discarded here and never queued.
                if (_isAllowCollectMetrics)
                {
                    _eventQueue.Add(userEvent);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: Exception while adding a MachineFix telemetry event to log. Msg: " + ex.Message);
            }
        }
        private void LogEvent(UserEventObject userEvent)
        {
            try
            {
                LogUtil.Logger.Info("EventLogger: try to collect new metrics");
                // Repeats the consent and event checks even though Log already filtered. LogEvent
                // is only called from the worker loop.
                if (!_isAllowCollectMetrics || userEvent == null || String.IsNullOrWhiteSpace(userEvent.EventName))
                {
                    LogUtil.Logger.Error($"EventLogger: Telemetry parameter invalid or not allowed. Allow: {_isAllowCollectMetrics}, Event: {userEvent}, Name: {userEvent?.EventName}");
                    return;
                }
                bool resultFlag = false;
                // Exact, case-sensitive match on the name decides which logger is used.
                bool isItemLoaded = userEvent.EventName == "ItemLoaded";
                if(isItemLoaded)
                {
                    // .Result blocks the worker until the send finishes, so the next event waits.
                    // A failure in the task arrives as an AggregateException and is caught below.
                    resultFlag = _uiMetricsLogger.LogEvent(userEvent.EventName, userEvent.EData).Result;
                }
                else
                {
                    resultFlag = _telemetryLogger.LogEvent(userEvent.EventName, userEvent.EData).Result;
                }
                // A false result is only logged. The event is not retried or requeued.
                if (!resultFlag)
                {
                    LogUtil.Logger.Info("EventLogger: " + userEvent.EventName + " was NOT logged");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: Exception while logging a telemetry event. Msg: " + ex.Message);
            }
        }

        private void LogOnADifferentThread(CancellationToken cancelToken)
        {
            try
            {
                while (_shouldBeWorking && !cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // Acquired before Take and released in finally, so each iteration holds
                        // the single slot for the whole take-and-send.
                        _logInSerialSemaphore.Wait(cancelToken);

                        if (cancelToken.IsCancellationRequested)
                        {
                            continue;
                        }

                        // Blocks until an event is added, so the thread sits idle while the queue
                        // is empty.
                        var queueItem = _eventQueue.Take(cancelToken);

                        if (queueItem is UserEventObject)
                        {
                            LogEvent(queueItem);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("EventLogger: Exception while handling particular event. Msg: " + ex.Message);
                    }
                    finally
                    {
                        _logInSerialSemaphore.Release();
                    }
                }

            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: exception thrown when logging events on a different thread. Msg: " + ex.Message);
            }
        }

        /// <summary>
        /// Consent requires the value "1" under HKU\&lt;sid&gt;\Software\Evritra\Metrics. The
        /// value name depends on the client type. A missing key, missing value or any exception
        /// means no consent.
        /// </summary>
        private bool IsAllowCollectMetrics()
        {
            try
            {
                // An empty or null SID means no consent, and the registry is not opened.
                var sid = GetUserSID();
                if(string.IsNullOrEmpty(sid))
                {
                    return false;
                }
                // A path under HKEY_USERS made from the SID, so the current user's hive is read
                // even from another account.
                var metricsPath = $"{sid}\\Software\\Evritra\\Metrics";
                using (var metricsKey = Registry.Users.OpenSubKey(metricsPath))
                {
                    if (metricsKey != null)
                    {
                        // The client type decides which value name holds the consent flag.
                        var clientType = ClientDetector.GetClientType();
                        if (clientType == ClientType.Baiying)
                        {
                            //read baiying regkey
                            object metricsEnableValue = metricsKey.GetValue("baiying");
                            if (metricsEnableValue != null)
                            {
                                // Only a value whose string form is exactly "1" counts. A DWORD 1
                                // prints as "1" and passes, while "true" or "01" fail.
                                if (metricsEnableValue.ToString() == "1")
                                    return true;
                            }
                        }
                        else
                        {
                            //read companion regkey
                            object metricsEnableValue = metricsKey.GetValue("com.evritra.companion");
                            if (metricsEnableValue != null)
                            {
                                if (metricsEnableValue.ToString() == "1")
                                    return true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: IsAllowCollectMetrics exception error. Msg: " + ex.Message);
            }
            return false;
        }

        private string GetUserSID()
        {
            // The SID is read while the ImpersonateHelper is alive, so it reflects whatever
            // identity that helper has put on the thread. The helper is disposed when the method
            // returns.
            using(new ImpersonateHelper())
            {
                // A null User gives a null SID, which IsAllowCollectMetrics treats as no consent.
                var sidString = WindowsIdentity.GetCurrent().User?.ToString();
                return sidString;

            }
        }

    }

    //===================================================================================================

    public sealed class UserEventObject
    {
        /// <summary>
        /// The default name is empty, which both Log and LogEvent reject.
        /// </summary>
        public UserEventObject()
        {
            EventName = "";
            EData = null;
            UserSid = "";
        }

        public UserEventObject(string eventName, Object eData)
        {
            EventName = eventName;
            EData = eData;
            UserSid = "";
        }

        /// <summary>
        /// EventLogger never reads UserSid.
        /// </summary>
        public UserEventObject(string eventName, Object eData, string userSid)
        {
            EventName = eventName;
            EData = eData;
            UserSid = userSid;
        }

        public string EventName { get; set; }
        public Object EData { get; set; }
        public string UserSid { get; set; }
    }

}
