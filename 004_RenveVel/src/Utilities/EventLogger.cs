using System;
using System.Collections.Concurrent;
using System.Threading;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace RenveVel.Utilities
{
    /// <summary>
    /// A metric: what was done (task name and type, its parameter and value), its result and how long it took.
    /// </summary>
    public class UserEvent
    {
        public string TaskName { get; set; }

        public string TaskType { get; set; }

        public string TaskParam { get; set; }

        public string TaskValue { get; set; }

        public string TaskResult { get; set; }

        public string TaskResultDesc { get; set; }

        public string TaskDuration { get; set; }
    }

    public static class EventFactory
    {
        public static class Constants
        {
            public const string TaskResultDescFormatForSetState =
                "old: UserPreference={0} SystemPolicy={1} IsSupported={2} IsEnabled={3} RequireLocationPermission={4} SmartSwitch={5}; " +
                "new: UserPreference={6} SystemPolicy={7} IsSupported={8} IsEnabled={9} RequireLocationPermission={10} SmartSwitch={11}";

            public const string TaskResultDescFormatForGetNetworkAssessmentList = "Connected={0} Ssid={1} ScanNetworks={2}";

            public const string TaskResultDescFormatForGetNetworkHistoryList = "PeriodType={0} PeriodNumber={1} RemoveDuplicate={2} Count={3}";

            public const string TaskResultDescFormatForUserLogin =
                "UserPreference={0} SystemPolicy={1} IsSupported={2} IsEnabled={3} RequireLocationPermission={4}";

            public const string TaskResultDescFormatForAssessmentUpdated = "Ssid={0} Assessment={1} ScanNetworks={2}";
        }

        public static UserEvent CreateTaskActionEvent(string taskName, string taskType, string taskParam, string taskValue,
            string taskResult, string taskResultDesc, string taskDuration)
        {
            return new UserEvent
            {
                TaskName = taskName,
                TaskType = taskType,
                TaskParam = taskParam,
                TaskValue = taskValue,
                TaskResult = taskResult,
                TaskResultDesc = taskResultDesc,
                TaskDuration = taskDuration,
            };
        }

        public static UserEvent CreateGetEnvInfoEvent(string version, string processName, string sessionId)
        {
            return new UserEvent { TaskName = "Get-EnvInfo", TaskType = "event", TaskParam = processName, TaskValue = version, TaskResult = "0", TaskResultDesc = sessionId };
        }
    }

    /// <summary>
    /// Sends the addin's metrics to the service's telemetry contract, in order, from one background thread.
    /// </summary>
    public class EventLogger
    {
        public static EventLogger Instance { get; } = new EventLogger();

        private readonly BlockingCollection<UserEvent> _queue = new BlockingCollection<UserEvent>();

        private readonly TelemetryLogger _telemetry = new TelemetryLogger(
            PluginConstants.Get.PluginName, typeof(EventLogger).Assembly.GetName().Version.ToString(), PluginConstants.Get.PluginName);

        private EventLogger()
        {
            new Thread(Send) { IsBackground = true, Name = "RenveVel metrics" }.Start();
        }

        public void Log(UserEvent userEvent)
        {
            if (!_queue.IsAddingCompleted)
            {
                _queue.Add(userEvent);
            }
        }

        public void Stop()
        {
            _queue.CompleteAdding();
        }

        private void Send()
        {
            foreach (var userEvent in _queue.GetConsumingEnumerable())
            {
                try
                {
                    _telemetry.LogEvent(userEvent.TaskName, userEvent).Wait();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"metric {userEvent.TaskName} not sent: {e.Message}");
                }
            }
        }
    }
}
