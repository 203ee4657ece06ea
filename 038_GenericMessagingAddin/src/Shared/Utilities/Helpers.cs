using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel;

namespace GenericMessagingAddin.Shared.Utilities
{
    /// <summary>Named stopwatches for the log lines that tell how long a request took.</summary>
    public class TimeStatisticHelper
    {
        public static TimeStatisticHelper Instance { get; } = new TimeStatisticHelper();
        private readonly ConcurrentDictionary<string, Stopwatch> _watches = new ConcurrentDictionary<string, Stopwatch>();

        public void Start(string name) => _watches[name] = Stopwatch.StartNew();

        public void Stop(string name)
        {
            if (_watches.TryGetValue(name, out var watch))
            {
                watch.Stop();
            }
        }

        public long GetElapsedMilliseconds(string name) => _watches.TryGetValue(name, out var watch) ? watch.ElapsedMilliseconds : 0;
    }

    /// <summary>Fires an event through the service's event hub; a hub that can't be reached is logged.</summary>
    public static class CustomEventHelper
    {
        public static int FireCustomEvent(string name, string args)
        {
            try
            {
                return EventHelper.FireCustomEvent(new Event { Name = name, EventArgs = args });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"FireCustomEvent {name}: {ex.Message}");
                return -1;
            }
        }
    }

    /// <summary>
    /// Requests to the companion app's plugin host (IMC), reached at the endpoint the setting ImcEndpoint names;
    /// empty when there is none.
    /// </summary>
    public class ImcRequestAgent
    {
        public string MakeRequest(string contract, string command, string payload) => MakeRequest(null, contract, command, payload);

        public string MakeRequest(string plugin, string contract, string command, string payload)
        {
            var endpoint = AddinData.GetSetting("ImcEndpoint");
            if (string.IsNullOrEmpty(endpoint))
            {
                LogUtil.Logger.Info($"No plugin host to send {contract}/{command} to.");
                return string.Empty;
            }

            var request = new Request { Contract = string.IsNullOrEmpty(plugin) ? contract : plugin + "." + contract, Command = command, Payload = payload };
            return new RpcClient(endpoint).MakeRequest(request.ToJson());
        }
    }
}
