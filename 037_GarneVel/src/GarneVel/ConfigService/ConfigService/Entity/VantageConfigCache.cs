using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// ConfigCache.json: the config XML last accepted and its ETag, the component versions subscribed and the
    /// settings that applied.
    /// </summary>
    public class VantageConfigCache : Serialization<VantageConfigCache>
    {
        public string Cache { get; set; }

        [JsonIgnore]
        public VantageConfig CachedConfig { get; set; }

        public string ETag { get; set; }

        public Dictionary<string, string> Subscription { get; set; }

        public Dictionary<string, string> Settings { get; set; }
    }
}
