/*
 * Connects the add-in to the event hub and RPC channel through one lazily created instance.
 * RegisterCustomEvent subscribes to a named event and records an optional callback. Listen starts
 * a single listener that passes each incoming event to the callback stored under its name.
 * SendRequest sends one JSON request and returns the raw reply. TelemetryLoggerReport sends a
 * telemetry event tagged with the assembly version that the constructor reads.
 */
using GarneVel;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Interop;

using TapToPairNotice.Helper;

namespace TapToPairNotice.Helper
{
    public class EventBus
    {
        private static readonly Lazy<EventBus> _instance = new(() => new EventBus());
        // 添加字典存储事件回调
        private readonly ConcurrentDictionary<string, Action<Event>> _eventHandlers = new();

        public static EventBus Instance => _instance.Value;

        /// <summary>
        /// Set by the first Listen call, so that later calls return at once instead of attaching
        /// another listener.
        /// </summary>
        private bool _isListening = false;

        private readonly RpcClient _rpcClient = new("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        private string version;
        private EventBus()
        {
            var assembly = Assembly.GetExecutingAssembly();
            if (assembly != null)
            {
                version = assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            }
            else
            {
                version = "1.0.0.0";
            }
        }

        /// <summary>
        /// Empty or whitespace names are ignored. Registering the same name again replaces its
        /// callback. A null callback still subscribes but leaves any earlier callback in place.
        /// </summary>
        public void RegisterCustomEvent(string eventName, Action<Event> callback = null)
        {
            if (string.IsNullOrWhiteSpace(eventName))
                return;
            EventHelper.RegisterCustomEvent(new EventSubscription
            {
                Name = eventName,
                NoDelay = true
            });
            if (callback != null)
            {
                _eventHandlers[eventName] = callback;
            }
        }

        public void Listen()
        {
            if (_isListening) return;
            _isListening = true;
            // Every event is acknowledged with Success, including null events, names with no
            // stored callback and callbacks that throw. Callback exceptions are only logged, so
            // one failing handler does not break the listener.
            EventHelper.Listen(ev =>
            {
                if (ev == null)
                    return RpcCallbackResult.Success;

                if (!string.IsNullOrWhiteSpace(ev.Name) && _eventHandlers.TryGetValue(ev.Name, out var callback))
                {
                    try
                    {
                        callback(ev);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"Event {ev.Name} callback exception: {ex}");
                    }
                }
                return RpcCallbackResult.Success;
            });
        }

        /// <summary>
        /// Returns the raw reply text, or null when building, sending or parsing throws. An
        /// ErrorCode of 498 is only logged, and the reply is still returned to the caller.
        /// </summary>
        public string SendRequest(string payload = "", string Command = "TapToPairUISendAction")
        {
            try
            {
                var rq = new Request
                {
                    Contract = "Vantage.SmartEngine.EarphoneTWS",
                    Command = Command,
                    Payload = payload ?? string.Empty
                };
                LogUtil.Logger.Info($"SendRequest: {rq.ToJson()}");
                var response = _rpcClient.MakeRequest(rq.ToJson(), null, null);
                var rp = Response.FromJson(response);
                LogUtil.Logger.Info($"response: {response}");
                if (rp.ErrorCode == 498)
                {
                    LogUtil.Logger.Error($"SendRequest exception: {response}");
                }
                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SendRequest exception: {ex}");
                return null;
            }
        }


        public void TelemetryLoggerReport(string eventName, object eData)
        {
            try
            {
                // A new logger is created for each report. Any failure is logged and swallowed, so
                // callers never see telemetry errors.
                var telmetryLogger = new TelemetryLogger("SmartNoiseCancelledAddin", version, "YOUR_TELEMETRY_APP_ID");
                LogUtil.Logger.Info($"TelemetryLoggerReport: {eventName}, {eData}");
                telmetryLogger.LogEvent(eventName, eData, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"TelemetryLoggerReport exception: {ex}");
            }
        }
    }
}
