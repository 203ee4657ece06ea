/*
 * The incoming settings payload, with the same "ctempSettings" JSON shape as CTempSettings but
 * without the Serialization base.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    [ExcludeFromCodeCoverage]
    public class CTempSettingsRequest
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }
}
