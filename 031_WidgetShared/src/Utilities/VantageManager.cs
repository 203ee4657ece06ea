
/*
 * Maps package family names and edition names to VantageType, and raises a static event when a
 * known Vantage package is reported closed. Both parse methods set the out value to Consumer
 * first, so a false return still leaves Consumer.
 */
namespace WidgetShared.Utilities
{
    using System;

    public class VantageManager
    {
        public const string COMMERCIALPFN = @"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        public const string CONSUMERPFN = @"E046963F.EvritraCompanion_k1h2ywk1493x8";
        public const string COMMERCIAL = "Commercial";
        public const string CONSUMER = "Consumer";

        /// <summary>
        /// This is a static event, so subscribers stay referenced until they unsubscribe. It is
        /// raised only for recognised package family names.
        /// </summary>
        public static event Action<VantageType> OnVantageClosed;

        public static bool TryParseFromPackageFamilyName(string pfn, out VantageType type)
        {
            type = VantageType.Consumer;
            if (pfn == CONSUMERPFN)
            {
                return true;
            }

            if (pfn == COMMERCIALPFN)
            {
                type = VantageType.Commercial; 
                return true;
            }

            return false;
        }

        public static bool TryParse(string name, out VantageType type)
        {
            type = VantageType.Consumer;
            // The comparison is exact and case-sensitive, so "consumer" returns false.
            if (name == CONSUMER)
            {
                return true;
            }

            if (name == COMMERCIAL)
            {
                type = VantageType.Commercial;
                return true;
            }

            return false;
        }

        public static void VantageClosed(string pfn)
        {
            if (TryParseFromPackageFamilyName(pfn, out VantageType type))
            {
                OnVantageClosed?.Invoke(type);
            }
        }
    }
}
