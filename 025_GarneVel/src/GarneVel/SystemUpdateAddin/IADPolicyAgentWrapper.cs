using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The commercial group-policy settings of system update (ADPolicyAgentWrapper reads them from the registry).
    /// </summary>
    public interface IADPolicyAgentWrapper
    {
        bool? DeferUpdateEnabled { get; }

        bool DownloadBeforeConfirm { get; }

        uint? DeferLimit { get; }

        uint? DeferTime { get; }

        string CompanyName { get; }

        bool? RebootDeleyEnabled { get; }

        uint? RebootDeleyTime { get; }

        int IsAutoUpdateScheduleDayOfWeek { get; }

        bool MonthlyUpdateEnabled { get; }

        bool IsAutoUpdateControlByGP { get; }

        MonthsOfYear? AutoUpdateScheduleMonthsOfYear { get; }

        IEnumerable<int> AutoUpdateScheduleDaysOfMonths { get; }

        WeeksOfMonth? AutoUpdateScheduleWeeksOfMonth { get; }

        DaysOfWeek? AutoUpdateScheduleDaysOfWeek { get; }

        DateTime AutoUpdateTriggerTime { get; }

        bool? DisableRetryIfScheduledIsMissed { get; }

        bool? IsAutoUpdateEnabled { get; }

        bool? IsTurnOffDockAutoUpdate { get; }
    }
}
