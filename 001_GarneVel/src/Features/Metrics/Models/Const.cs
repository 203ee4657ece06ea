/*
 * Holds the string keys, storage name, date and time formats, default endpoint, queue IDs and
 * command names that the metrics models share.
 */
namespace Features.Metrics.Models
{
    class Const
    {
        internal const string MetricsEnabled = "MetricsEnabled";
        internal const string ReportErrorEnabled = "ReportErrorEnabled";
        internal const string UserIdentifierKey = "UserIdentifier";
        internal const string MetricsStorage = "MetricsFeature";
        /// <summary>
        /// The zzz specifier appends the local UTC offset with a colon, such as +08:00, after the
        /// seconds.
        /// </summary>
        internal const string LudpDateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";
        internal const string DateFormat = "yyyy-MM-dd";
        internal const string TimeFormat = "HH:mm:ss";
        internal const string DefaultHost = "https://telemetry.example/PCJson";
        internal const int GTAMetricsQueueID = 1;
        internal const int ShellMetricsQueueID = 1;
    }

    class GTACommand
    {
        public const string LogEvent = "LogEvent";
        public const string LogEnforcedEvent = "LogEnforcedEvent";
        public const string LogEnforcedFullPackageEvent = "LogEnforcedFullPackageEvent";
        public const string LogPrioritizedEvent = "LogPrioritizedEvent";
    }
}
