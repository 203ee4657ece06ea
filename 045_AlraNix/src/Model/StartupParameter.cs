/*
 * Internal payload whose Param property reads and writes the JSON name "Para", not "Param".
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.Model
{
    internal class StartupParameter : Serialization<StartupParameter>
    {
        [JsonProperty("Para")]
        public string Param { get; set; }
    }
}
