using System;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.SetupUtility.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// Copies the file over the target (making its folder); false when it cannot.
        /// </summary>
        public static bool Copy(string source, string target)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Copy {source} to {target}: {e.Message}");
                return false;
            }
        }
    }
}
