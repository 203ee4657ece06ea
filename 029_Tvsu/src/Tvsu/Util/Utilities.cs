using System.IO;

namespace Tvsu.Util
{
    public static class Utilities
    {
        private static string _savedTmp;

        /// <summary>Points this process's TMP and TEMP at the engine's temp folder (true) while installers run, or back (false).</summary>
        public static void SetEnvironmentVariableTMP(bool engineTemp)
        {
            if (engineTemp)
            {
                _savedTmp = _savedTmp ?? System.Environment.GetEnvironmentVariable("TMP");
                string folder = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "temp");
                Directory.CreateDirectory(folder);
                System.Environment.SetEnvironmentVariable("TMP", folder);
                System.Environment.SetEnvironmentVariable("TEMP", folder);
            }
            else if (_savedTmp != null)
            {
                System.Environment.SetEnvironmentVariable("TMP", _savedTmp);
                System.Environment.SetEnvironmentVariable("TEMP", _savedTmp);
                _savedTmp = null;
            }
        }
    }
}
