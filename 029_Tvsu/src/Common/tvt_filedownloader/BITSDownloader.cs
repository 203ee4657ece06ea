using System;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Common.tvt_filedownloader
{
    /// <summary>The engine's package downloads (one folder per package under the data folder's download folder).</summary>
    public static class BITSDownloader
    {
        /// <summary>Removes the downloads left over from runs that ended (called when no task is in progress).</summary>
        public static void ClearAllJobs()
        {
            string root = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "download");
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (string folder in Directory.GetDirectories(root))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("ClearAllJobs: " + folder + ": " + ex.Message);
                }
            }
        }
    }
}
