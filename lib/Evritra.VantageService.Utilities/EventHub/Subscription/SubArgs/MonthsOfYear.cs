using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Months of a year, numbered as the task scheduler numbers them; Default is every month.
    /// </summary>
    [Flags]
    public enum MonthsOfYear : short
    {
        January = 1,
        February = 2,
        March = 4,
        April = 8,
        May = 16,
        June = 32,
        July = 64,
        August = 128,
        September = 256,
        October = 512,
        November = 1024,
        December = 2048,
        Default = 4095,
        All = Default
    }
}
