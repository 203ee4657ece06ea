/*
 * Event payload that carries the firmware status integer, serialized to JSON under the key
 * FirmwareStatus.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    public class SuperResolutionStatusChangedEventArgs : Serialization<SuperResolutionStatusChangedEventArgs>
    {
        [JsonProperty("FirmwareStatus")]
        public int FirmwareStatus { get; set; }
    }
}
