using System.Configuration;

namespace GarneVel.ConfigService.Configurations
{
    /// <summary>
    /// Where the cloud config and the packages are downloaded from: the ConfigLocation and PackagesLocation
    /// settings of the running program's .config file (appSettings).
    /// </summary>
    public static class CloudLinks
    {
        public static string ConfigLocation => ConfigurationManager.AppSettings["ConfigLocation"];

        public static string PackagesLocation => ConfigurationManager.AppSettings["PackagesLocation"];
    }
}
