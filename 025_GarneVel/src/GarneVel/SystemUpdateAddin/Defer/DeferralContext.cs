using System.IO;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Newtonsoft.Json;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin.Defer
{
    /// <summary>
    /// The download-and-install request a user deferred, kept in DeferralContext.json in the addin's data folder
    /// until the defer task replays it.
    /// </summary>
    public class DeferralContext
    {
        public class DeferralContextData
        {
            public DownloadAndInstallRequest downloadAndInstallRequest;
        }

        private static readonly DeferralContext _instance = new DeferralContext();
        private readonly object _lock = new object();

        public static DeferralContext Instance() => _instance;

        private static string FilePath => Path.Combine(EnvironmentManager.GetAppDataFolder(), "DeferralContext.json");

        /// <summary>The saved request, or null when none is saved.</summary>
        public DeferralContextData Data
        {
            get
            {
                lock (_lock)
                {
                    return File.Exists(FilePath) ? JsonConvert.DeserializeObject<DeferralContextData>(File.ReadAllText(FilePath)) : null;
                }
            }
        }

        public void Save(DeferralContextData data)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(data));
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                File.Delete(FilePath);
            }
        }
    }
}
