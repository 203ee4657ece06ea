using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SmartInteractAddin.MetricsCapability
{
    /// <summary>
    /// The MetricsCapabilityList that contains Key and Value
    /// This Type could be used to return metrics info for Capability
    /// </summary>
    public class MetricsCapabilityList : Serialization<MetricsCapabilityList>
    {
        /// <summary>
        /// Gets the capability List
        /// </summary>
		/// <value>
		/// The capability list.
		/// </value>
		[JsonProperty("CapabilityList")]
        public List<Capability> CapabilityList { get; set; } = new List<Capability>();
    }
}
