using Evritra.VantageService.Utilities.SerializeUtil;

namespace WidgetShared.Model
{
    /// <summary>
    /// Payload of BaiyingWidget TriggerRegisterSpecificEvent/TriggerUnRegisterSpecificEvent: the caller's fixed key.
    /// </summary>
    public class TriggerRegisterSpecificEventParameter : Serialization<TriggerRegisterSpecificEventParameter>
    {
        public string Key { get; set; }
    }
}
