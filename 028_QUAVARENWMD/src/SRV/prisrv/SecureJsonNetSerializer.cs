using Newtonsoft.Json;

namespace QUAVAREN.WMD.SRV.prisrv
{
    using Newtonsoft.Json;

    /// <summary>
    /// Shared settings: no $type handling, so JSON cannot choose which types are created; depth is
    /// capped at 64; non-ASCII output is escaped.
    /// </summary>
    public static class SecureJsonNetSerializer
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MaxDepth = 64,
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        public static string Serialize<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj,
                Formatting.None,
                _settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json,_settings);
        }
    }
}
