/*
 * Holds one process-wide event bus created lazily on first use. RegisterCustomEvent subscribes a
 * name with the host's event helper and keeps a callback per name. Listen installs a single
 * callback that looks up the handler for each incoming event by name at delivery time, so handlers
 * registered before or after Listen are both found. TelemetryLoggerReport sends a named event with
 * the assembly version and keeps its failures out of callers.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.TelemetryClient;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin.Helper;

public class EventBus
{
    /// <summary>
    /// Lazy&lt;T&gt; with its default mode builds the instance exactly once, even when several
    /// threads ask for it at the same time.
    /// </summary>
    private static readonly Lazy<EventBus> _instance = new(() => new EventBus());
    private readonly ConcurrentDictionary<string, Action<Event>> _eventHandlers = new();
    private readonly GarneVel.RpcClient _rpcClient = new("8EEFA2E8-D033-4A08-A484-139C0B09371D");
    /// <summary>
    /// Set by the first Listen call, so later calls return without installing a second callback.
    /// </summary>
    private bool _isListening;
    private string version;

    private EventBus()
    {
        var assembly = Assembly.GetExecutingAssembly();
        version = assembly != null ? assembly.GetName().Version?.ToString() ?? "1.0.0.0" : "1.0.0.0";
    }

    public static EventBus Instance => _instance.Value;

    public void RegisterCustomEvent(string eventName, Action<Event> callback = null)
    {
        // Blank names are ignored. A null callback still subscribes, but no handler runs for that
        // name, and registering a name again replaces its earlier callback.
        if (string.IsNullOrWhiteSpace(eventName)) return;
        EventHelper.RegisterCustomEvent(new EventSubscription { Name = eventName, NoDelay = true });
        if (callback != null)
            _eventHandlers[eventName] = callback;
    }

    public void Listen()
    {
        if (_isListening) return;
        _isListening = true;
        EventHelper.Listen(ev =>
        {
            // Success is returned for null events, unknown names and handler exceptions alike, so
            // the helper always sees a successful delivery.
            if (ev == null) return GarneVel.RpcCommon.RpcCallbackResult.Success;
            Action<Event> handler;
            if (!string.IsNullOrWhiteSpace(ev.Name) && _eventHandlers.TryGetValue(ev.Name, out handler))
                try
                {
                    handler(ev);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Event " + ev.Name + " callback exception: " + ex);
                }

            return GarneVel.RpcCommon.RpcCallbackResult.Success;
        });
    }

    public void TelemetryLoggerReport(string eventName, object eData)
    {
        try
        {
            // A new logger is created on every call, inside the try block, so a failure while
            // constructing it is logged rather than thrown.
            var logger = new TelemetryLogger("SmartNoiseCancelledAddin", version, "TELEMETRY_APP_ID");
            LogUtil.Logger.Info("TelemetryLoggerReport: " + eventName + ", " + eData);
            logger.LogEvent(eventName, eData);
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error("TelemetryLoggerReport exception: " + ex);
        }
    }
}
