using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    /// <summary>
    /// Sends an app's telemetry events to the service's telemetry contract (Vantage.Telemetry), which stores and
    /// uploads them. An event counts as logged when the contract answers without an error.
    /// </summary>
    public class TelemetryLogger
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private readonly string _appName;

        private readonly string _appVersion;

        private readonly string _appId;

        public TelemetryLogger(string appName, string appVersion, string appId)
        {
            _appName = appName;
            _appVersion = appVersion;
            _appId = appId;
        }

        public Task<bool> LogEvent(string eventName, object data, object options) => LogEvent(eventName, data);

        public Task<bool> LogEvent(string eventName, object data)
        {
            // The fields the telemetry contract reads (AppKey, EData, EventDate); it takes the logged-on user as the SID.
            return Task.Run(() => Send("LogEvent", JsonConvert.SerializeObject(new
            {
                AppKey = _appId,
                AppName = _appName,
                AppVersion = _appVersion,
                EventName = eventName,
                EData = JsonConvert.SerializeObject(data),
                EventDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            })));
        }

        public Task<bool> ActivateUploading()
        {
            return Task.Run(() => Send("ActiveUploading", JsonConvert.SerializeObject(new { appId = _appId })));
        }

        private static bool Send(string command, string payload)
        {
            var request = new Request { Contract = "Vantage.Telemetry", Command = command, Payload = payload };
            var reply = Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson()));
            return reply?.ErrorCode == 0;
        }
    }
}
