using GarneVel.Config;
using Newtonsoft.Json;

namespace GarneVel.Utilities
{
    /// <summary>appsettings.json beside the app: the server environment to use and the plugin's environment.</summary>
    public class AppSettings
    {
        public string Environment { get; set; }

        public EnvEnum BaiyingEnv { get; set; }
    }

    public static class CommonHelper
    {
        /// <summary>The app settings, or null when the file is missing.</summary>
        public static AppSettings ReadAppSettings()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(file)) : null;
        }
    }
}
