/*
 * Carries five BIOS feature flags, each a boolean bound to the camelCase JSON key on its
 * attribute, so renaming a property does not change the wire format.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.BIOS
{
    public sealed class BiosCapabilities : Serialization<BiosCapabilities>
    {
        [JsonProperty("secureWipe")] public bool SecureWipe { get; set; }

        [JsonProperty("setupUtility")] public bool SetupUtility { get; set; }

        [JsonProperty("interruptMenu")] public bool InterruptMenu { get; set; }

        [JsonProperty("biosAssistant")] public bool BiosAssistant { get; set; }

        [JsonProperty("logoDIY")] public bool LogoDIY { get; set; }
    }
}
