/*
 * Request payload carrying a single on/off flag, serialized through the shared Serialization base.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.Model
{
    public class AutoStartParameter : Serialization<AutoStartParameter>
    {
        public bool Enable { get; set; }
    }
}
