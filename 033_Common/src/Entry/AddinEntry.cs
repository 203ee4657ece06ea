/*
 * Hosts the telemetry add-in under the name GenericTelemetryAddin. Construction registers the
 * database name and add-in name in Ioc, loads the add-in settings, starts the metrics uploader and
 * builds a RequestDispatcher around the Ioc TelemetryResponder. Incoming requests go to that
 * dispatcher, and the DailyTelemetryTransmission scheduler task triggers an upload.
 */
using System;
using System.Timers;
using Common.ContractHandlers;
using Common.MetricsUploader;
using Common.Model.Device;
using Common.PayloadTypes.MetricPreferences;
using Common.Utils;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using Evritra.VantageService.Utilities.LogUtil;

namespace Common.Entry
{
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Registered in Ioc as "addinName", the value
        /// MetricsPreferenceResponder.ShouldCacheUserOption compares against.
        /// </summary>
        public override string Name { get; } = "GenericTelemetryAddin";

        private DateTime _lastActiveTime;
        private RequestDispatcher _requestDispatcher;

        private IAddinMetricsUploader _addinMetricsUploader;

        public AddinEntry(string dbName)
        {
            Init(dbName);
        }

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            _lastActiveTime = DateTime.Now;
            return _requestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            // Scheduler events with any other task name are ignored.
            if(eventArgs.TaskName == "DailyTelemetryTransmission")
            {
                _lastActiveTime = DateTime.Now;
                _addinMetricsUploader.TriggerTransmit();
            }
        }

        private void Init(string dbName)
        {
            // The add-in name is registered before the responder is resolved, so
            // ShouldCacheUserOption can read it when preference commands arrive.
            Ioc.RegisterString(dbName, "dbName");
            Ioc.RegisterString(Name, "addinName");
            Ioc.AddinContext.LoadSettings();
            _addinMetricsUploader = Ioc.AddinMetricsUploader;
            _addinMetricsUploader.Start();
            _requestDispatcher = new RequestDispatcher(Ioc.TelemetryResponder);
        }
    }   
}
