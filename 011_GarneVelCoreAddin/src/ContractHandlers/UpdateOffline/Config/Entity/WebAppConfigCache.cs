/*
 * Holds the last fetched config XML and its ETag, and is saved as JSON between runs.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class WebAppConfigCache : Serialization<WebAppConfigCache>
    {
        public string ETag { get; set; }
        public string Cache { get; set; }
    }
}
