using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    /// <summary>
    /// JSON names are lower case apart from "smbRole", which callers must match exactly.
    /// </summary>
    public class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        /// <summary>
        /// non-segment flag for UI specific layout
        /// </summary>
        [JsonProperty("customtags")]
        public string CustomTags { get; set; }

        /// <summary>
        /// segment flag for UI version
        /// </summary>
        [JsonProperty("segment")]
        public string Segment { get; set; }

        /// <summary>
        /// smb role flag
        /// </summary>
        [JsonProperty("smbRole")]
        public string SmbRole { get; set; }
    }
}
