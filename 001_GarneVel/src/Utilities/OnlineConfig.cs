using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Values the app takes from its online configuration, which the config service agent keeps in
    /// %ProgramData%\Evritra\Vantage\OnlineConfig.json (null when the file or the key is missing).
    /// </summary>
    public static class OnlineConfig
    {
        public static string ConfigFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "OnlineConfig.json");

        public static async Task<string> GetValue(string key)
        {
            if (!File.Exists(ConfigFile))
            {
                return null;
            }
            var json = JObject.Parse(await File.ReadAllTextAsync(ConfigFile));
            return json[key]?.ToString();
        }
    }
}
