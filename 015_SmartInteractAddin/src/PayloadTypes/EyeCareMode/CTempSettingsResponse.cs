/*
 * The outgoing settings payload, with the same "ctempSettings" JSON shape as the request.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    [ExcludeFromCodeCoverage]
    public class CTempSettingsResponse
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }
}
