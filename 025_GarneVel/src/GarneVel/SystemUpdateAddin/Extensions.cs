/*
 * String helpers that compare values ignoring case via invariant lowercasing, plus an absolute
 * value that cannot overflow.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.SystemUpdateAddin
{
    public static class Extensions
    {
        /// <summary>
        /// Null-safe: two nulls compare equal, while one null does not.
        /// </summary>
        public static bool InvariantEquals(this string value1, string value2)
        {
            return value1?.ToLowerInvariant() == value2?.ToLowerInvariant();
        }

        /// <summary>
        /// Returns false for a null or empty sequence; otherwise true if any element matches
        /// ignoring case.
        /// </summary>
        public static bool ContainsInvariant(this IEnumerable<string> sourceValues, string targetValue)
        {
            bool containInvariant = sourceValues != null && sourceValues.Count() > 0 && sourceValues.Any(value => value.InvariantEquals(targetValue));
            return containInvariant;
        }

        /// <summary>The absolute value, as an unsigned number (int.MinValue included).</summary>
        public static uint Abs(this int value)
        {
            return (uint)System.Math.Abs((long)value);
        }
    }
}
