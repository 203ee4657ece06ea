using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Weeks of a month, numbered as the task scheduler numbers them; Default is every week.
    /// </summary>
    [Flags]
    public enum WeeksOfMonth : short
    {
        FirstWeek = 1,
        SecondWeek = 2,
        ThirdWeek = 4,
        FourthWeek = 8,
        LastWeek = 16,
        Default = 31,
        All = Default
    }
}
