/*
 * Converts between the system DayOfWeek and the DaysOfWeek flags enum, matching by member name in
 * one direction and by bit position in the other.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace System
{
    public static class DayOfWeekExtension
    {
        public static DaysOfWeek ToDaysOfWeek(this DayOfWeek dayOfWeek)
        {
            // Parsing by name ignores case. If DaysOfWeek has no member of that name, TryParse
            // leaves result at 0, and that 0 is returned.
            Enum.TryParse(dayOfWeek.ToString(), true, out DaysOfWeek result);
            return result;
        }

        /// <summary>The days these flags hold, Sunday first.</summary>
        public static System.Collections.Generic.IEnumerable<DayOfWeek> ToDayOfWeek(this DaysOfWeek daysOfWeek)
        {
            for (var day = DayOfWeek.Sunday; day <= DayOfWeek.Saturday; day++)
            {
                // Day n is bit 1 << n, so Sunday is bit 1 and Saturday is bit 64; for example, a
                // value of 34 yields Monday and Friday.
                if (((int)daysOfWeek & (1 << (int)day)) != 0)
                {
                    yield return day;
                }
            }
        }
    }
}
