/*
 * Response payload: a flat list of key/value Setting entries under "SettingList", without the
 * nested groups the request uses.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ThinkSmartSenseAddin.PayloadTypes
{
    /// <summary>
    /// Serialized class of the SmartSenseSettingsResponse object
    /// </summary>
    public class SmartSenseSettingsResponse : Serialization<SmartSenseSettingsResponse>
    {
        public SmartSenseSettingsResponse()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("SettingList")]
        public List<Setting> SettingList { get; set; }
    }
}
