/*
 * Holds one client's cloud settings: its id, whether it auto updates, a filter that gates
 * updating, and the package family name, add-in name or uninstall keys used to find its install
 * folder.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class ClientInfo : Serialization<ClientInfo>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FetchServer { get; set; }

        public bool SupportAutoUpdate { get; set; }

        public JObject Filter { get; set; }

        public string PackageFamilyName { get; set; }

        public string[] UninstallKeys { get; set; }

        public string AddinName { get; set; }
    }
}
