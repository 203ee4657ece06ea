/*
 * JSON shape, through the Serialization base, of a set of device and app string fields, each
 * written under an explicit property name.
 */
using System.Management;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel;

namespace GarneVel.Views
{
    class BaiyingUserAgent : Serialization<BaiyingUserAgent>
    {
        /// <summary>
        /// verisonCode and versionCode are separate properties serialized under separate keys, so
        /// setting one does not set the other.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "verisonCode")]
        public string verisonCode { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "versionCode")]
        public string versionCode { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "sn")]
        public string sn { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "special")]
        public string special { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "model")]
        public string model { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "vPro")]
        public string vPro { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "mtm")]
        public string mtm { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "manufacture")]
        public string manufacture { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "pcName")]
        public string pcName { get; set; }
    }
}
