namespace UsageReminder.EServicesApi.Warranty.V1.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// SupportAPI Warranty Dictionary
    /// </summary>
    public class SupportAPIWarrantyDictionary
    {
        /// <summary>
        /// WarrantyCategory in the SupportAPI (1 = Machine, 2 = Component)
        /// </summary>
        public static Dictionary<string, string> WarrantyCategory = new Dictionary<string, string>()
        {
            { "UNKNOWN", "0" },
            { "MACHINE", "1" },
            { "COMPONENT", "2" }
        };

        /// <summary>
        /// WarrantyType in the SupportAPI (1 = Base, 2 = Upgrade, 3 = Extended, 4 = Contract, 5 = Instant)
        /// </summary>
        public static Dictionary<string, string> WarrantyType = new Dictionary<string, string>() {

            { "UNKNOWN", "0" },
            { "BASE", "1" },
            { "UPGRADE", "2" },
            { "EXTENDED", "3" },
            { "CONTRACT", "4" },
            { "INSTANT", "5" }
        };
    }
}
