/*
 * Shared Newtonsoft.Json settings that write dates with a 24-hour clock and no milliseconds or
 * offset.
 */
using Newtonsoft.Json;

namespace ValdeRel.Models.Consts
{
    public class GlobalConsts
    {
        public static readonly JsonSerializerSettings JsonDateSerializerSetting = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss"
        };
    }
}
