/*
 * Serializable list of setting keys. The constructor starts Keys as an empty list, so a new
 * instance holds no null list unless the setter replaces it.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Collections.Generic;

namespace AlraNix.Model
{
    public class WidgetWidgetStatusSettingRequest : Serialization<WidgetWidgetStatusSettingRequest>
    {
        public WidgetWidgetStatusSettingRequest()
        {
            Keys = new List<string>();
        }
        public List<string> Keys { get; set; }

    }
}
