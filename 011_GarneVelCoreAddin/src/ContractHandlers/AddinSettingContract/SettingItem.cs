using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    /// <summary>
    /// Payload of the GarneVel.AddinSetting commands: {"Component", "UserName", "Key", "Value"}.
    /// </summary>
    public class SettingItem : Serialization<SettingItem>
    {
        public string Key { get; set; }
        public string Component { get; set; }
        public string UserName { get; set; }
        public string Value { get; set; }
    }
}
