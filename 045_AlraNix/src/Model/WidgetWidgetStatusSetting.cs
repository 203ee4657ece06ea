/*
 * One string key and string value pair, used as an element of
 * WidgetWidgetStatusSettingResponse.Settings and serialized by its property names.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.Model
{
    public class WidgetWidgetStatusSetting : Serialization<WidgetWidgetStatusSetting>
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
