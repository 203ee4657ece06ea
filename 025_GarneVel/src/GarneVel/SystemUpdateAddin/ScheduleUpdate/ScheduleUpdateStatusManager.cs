using System;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>The state of the scheduled update run.</summary>
    public enum ScheduleUpdateStatus
    {
        Idle,
        Running,
        ManualSearchStarted,
        DownloadAndInstallCanceled,
    }

    /// <summary>
    /// Whether a scheduled update run is in progress, and what stopped it: a manual search started meanwhile, or the
    /// user cancelled its download and install. Status checks (Get-Status) report from it.
    /// </summary>
    public sealed class ScheduleUpdateStatusManager
    {
        private static readonly Lazy<ScheduleUpdateStatusManager> _instance = new Lazy<ScheduleUpdateStatusManager>(() => new ScheduleUpdateStatusManager());

        private readonly object _sync = new object();
        private ScheduleUpdateStatus _status = ScheduleUpdateStatus.Idle;

        public static ScheduleUpdateStatusManager Instance => _instance.Value;

        public ScheduleUpdateStatus Status
        {
            get { lock (_sync) { return _status; } }
        }

        public void OnScheduleUpdateStart() => Set(ScheduleUpdateStatus.Running);

        public void OnScheduleUpdateStop() => Set(ScheduleUpdateStatus.Idle);

        /// <summary>A manual search takes over from a running scheduled run.</summary>
        public void OnMannualSearchStarted()
        {
            lock (_sync)
            {
                if (_status == ScheduleUpdateStatus.Running)
                {
                    _status = ScheduleUpdateStatus.ManualSearchStarted;
                }
            }
        }

        public void OnDownloadAndInstallCancelled() => Set(ScheduleUpdateStatus.DownloadAndInstallCanceled);

        private void Set(ScheduleUpdateStatus status)
        {
            lock (_sync)
            {
                _status = status;
            }
        }
    }
}
