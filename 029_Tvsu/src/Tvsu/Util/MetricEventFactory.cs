using System.Collections.Generic;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace Tvsu.Util
{
    /// <summary>
    /// The engine's metric events: their names, values and parameters. The events are sent through the service's
    /// telemetry logger (NewMetricCollection, MetricCollectionSub) when metrics are on.
    /// </summary>
    public static class MetricEventFactory
    {
        /// <summary>How the current run was started (a Constants.Trigger name).</summary>
        public static string LaunchMode { get; set; } = Constants.Trigger.ManuallyLaunched.ToString();

        /// <summary>Where the updates of the current run come from.</summary>
        public static string RepositoryType { get; set; } = "SUPPORTCENTER";

        public static class Constants
        {
            public enum Trigger
            {
                ManuallyLaunched,
                USER,
                UserTriggered,
                InScheduler,
                SystemResume,
                FromLogon,
                user_interface,
            }

            public enum TaskResult
            {
                SUCCESS,
                Completed,
                FAILURE,
            }

            public enum TaskName
            {
                CheckForUpdates,
                InstallUpdate,
            }

            public enum RebootNotificationAction
            {
                RebootNow,
                PostponeAndRemind,
                PostpohneAndRemind = PostponeAndRemind,
                CloseWithoutOption,
            }
        }

        /// <summary>Parameters of an exception event.</summary>
        public class ExceptionEventTaskParams
        {
            public string ExceptionType { get; set; }

            public string ExceptionInfo { get; set; }
        }

        /// <summary>The parameters of an exception event for an update that failed the same way as the last time.</summary>
        public class NotMatchWithLastTimeExceptionTaskParams : ExceptionEventTaskParams
        {
            public string PackageID { get; set; }

            public string PreviousVersion { get; set; }
        }
    }

    /// <summary>Parameters of a check-for-updates event.</summary>
    public class CheckForUpdatesEventTaskParams
    {
        public string RepoType { get; set; }

        public bool IsLoggedIn { get; set; }

        public string VantageVersion { get; set; }
    }

    /// <summary>One update found by a check for updates, as its event lists it.</summary>
    public class CheckForUpdatesEventUpdateDescrption
    {
        public string UpdateId { get; set; }

        public string UpdateSeverity { get; set; }
    }

    /// <summary>The engine's metric events.</summary>
    public static class NewMetricCollection
    {
        private static readonly TelemetryLogger Logger = new TelemetryLogger("EvritraSystemUpdateAddin", "1.0", "com.evritra.systemupdate");

        internal static void Send(string name, object data)
        {
            if (Tvsu.Environment.EnvironmentManager.Instance.MetricsEnabled == "YES")
            {
                Logger.LogEvent(name, data);
            }
        }

        public static void CheckForUpdates(string launchMode, int totalUpdates, CheckForUpdatesEventTaskParams taskParams, string duration,
            string taskResult, List<CheckForUpdatesEventUpdateDescrption> updates)
        {
            Send("CheckForUpdates", new { launchMode, totalUpdates, taskParams, duration, taskResult, updates });
        }

        public static void Exception(MetricEventFactory.ExceptionEventTaskParams taskParams, string launchMode = null)
        {
            Send("Exception", new { taskParams, launchMode });
        }

        public static void ClickRebootNotification(MetricEventFactory.Constants.RebootNotificationAction action, int laterCount)
        {
            Send("ClickRebootNotification", new { action = action.ToString(), laterCount });
        }

        public static void UpdateCanceledInDNDMode()
        {
            Send("UpdateCanceledInDNDMode", null);
        }

        public static void RebootPostNotificationClicked(object triggerType)
        {
            Send("RebootPostNotificationClicked", new { trigger = triggerType?.ToString() });
        }
    }

    /// <summary>The older metric events of the engine.</summary>
    public static class MetricCollectionSub
    {
        public static void ClickRebootDialog(object result)
        {
            NewMetricCollection.Send("ClickRebootDialog", new { result = result?.ToString() });
        }

        public static void ClickEvritraSystemUpdateButton()
        {
            NewMetricCollection.Send("ClickSystemUpdateButton", null);
        }

        public static void NotValidatedCRC(string status, string reason, string expected, string computed, string title, string text, object taskName = null)
        {
            NewMetricCollection.Send("NotValidatedCRC", new { status, reason, expected, computed, title, text, task = taskName?.ToString() });
        }
    }
}
