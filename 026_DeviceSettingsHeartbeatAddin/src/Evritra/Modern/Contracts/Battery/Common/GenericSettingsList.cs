using System.Collections.Generic;
using Evritra.Modern.Contracts.Battery.Common;

namespace Evritra.Modern.Contracts.Battery.Common
{
    /// <summary>
    /// Generic Settings Response class
    /// </summary>
    public class GenericSettingsList
    {
        /// <summary>
        /// response list container
        /// </summary>
        public List<Setting> SettingList { get; set; }
        /// <summary>
        ///  Setting List
        /// </summary>
        public GenericSettingsList()
        {
            // Starts empty, so callers can add without a null check. It is null only if null is
            // assigned.
            SettingList = new List<Setting>();
        }
    }
}
