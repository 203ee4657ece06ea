using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Days of a week, numbered as the task scheduler numbers them; Default is every day.
    /// </summary>
    [Flags]
    public enum DaysOfWeek : short
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        Default = 127,
        AnyDay = Default
    }
}
