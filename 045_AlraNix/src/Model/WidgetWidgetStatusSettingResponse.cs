/*
 * Serializable collection of WidgetWidgetStatusSetting entries. Settings starts as an empty list,
 * so a freshly built response holds an empty list rather than null.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Collections.Generic;

namespace AlraNix.Model
{
    public class WidgetWidgetStatusSettingResponse : Serialization<WidgetWidgetStatusSettingResponse>
    {
        public WidgetWidgetStatusSettingResponse()
        {
            Settings = new List<WidgetWidgetStatusSetting>();
        }

        public List<WidgetWidgetStatusSetting> Settings { get; set; }
    }
}
