using System;
using System.Collections.Generic;

namespace Tvt.Util
{
    public static class StringUtilities
    {
        public static bool Compare(string a, string b, bool ignoreCase)
        {
            return string.Compare(a, b, ignoreCase) == 0;
        }

        /// <summary>The return codes of a list such as "1,5,1602" or "3010-3012" (ranges inclusive); what doesn't parse is skipped.</summary>
        public static IEnumerable<long> ExtractDataFromRCString(string codes)
        {
            foreach (string part in (codes ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] range = part.Split(new[] { '-' }, 2);
                long from, to;
                if (range.Length == 2 && long.TryParse(range[0], out from) && long.TryParse(range[1], out to))
                {
                    for (long code = from; code <= to; code++)
                    {
                        yield return code;
                    }
                }
                else if (long.TryParse(part, out from))
                {
                    yield return from;
                }
            }
        }
    }
}
