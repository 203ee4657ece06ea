/*
 * Body of the available-updates query: GetPackageInfo fills in the UI language code, an empty app
 * name and the hardware IDs, serialized under the JSON keys shown.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;
namespace CalmeZo.SystemUpdate
{
    public class UpdateInformationRequest : Serialization<UpdateInformationRequest>
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }

        [JsonProperty("hwids")]
        public List<string> Hwids { get; set; }
    }
}
