using System;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;

namespace GarneVel.SystemUpdateAddin.Config
{
    /// <summary>
    /// Options of one update run, set by configurators (Action&lt;SystemUpdateOptions&gt;) that run in order on one
    /// object: whether the scheduled-update state is reported, and what to call when a scheduled install is cancelled.
    /// </summary>
    public class SystemUpdateOptions
    {
        public bool CheckScheduleUpdateStatus { get; set; }

        public Action CancelScheduledDownloadAndInstallHandler { get; set; }

        /// <summary>How the user is asked before the run installs.</summary>
        public ConfirmOptions confirmOptions { get; set; } = new ConfirmOptions();

        /// <summary>The automatic update request the run serves, if any.</summary>
        public AutoUpdateRequest autoUpdateOptions { get; set; }

        public static Action<SystemUpdateOptions> WithCheckScheduleUpdateStatus(bool check) => options => options.CheckScheduleUpdateStatus = check;

        public static Action<SystemUpdateOptions> WithCancelScheduledDownloadAndInstallHandler(Action handler) =>
            options => options.CancelScheduledDownloadAndInstallHandler = handler;

        /// <summary>The options the configurators give (null ones skipped), or the defaults when there are none.</summary>
        public static SystemUpdateOptions ConfigOptionsOrDefault(Action<SystemUpdateOptions>[] configurators)
        {
            var options = new SystemUpdateOptions();
            foreach (var configure in configurators ?? Array.Empty<Action<SystemUpdateOptions>>())
            {
                configure?.Invoke(options);
            }

            return options;
        }
    }
}
