using System;
using System.IO;
using System.Linq;

namespace Tvt.Util
{
    /// <summary>
    /// Properties of the engine's ini file (tvsu.ini in the addin's data folder, lines <c>Name=Value</c>).
    /// JumpGuide=YES is written while the first-run guide holds the machine; updates wait until it is gone.
    /// </summary>
    public static class IniPropertyAccessor
    {
        public static string IniPath => Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "tvsu.ini");

        public static bool IsJumpGuide()
        {
            return string.Equals(Read("JumpGuide"), "YES", StringComparison.OrdinalIgnoreCase);
        }

        private static string Read(string name)
        {
            if (!File.Exists(IniPath))
            {
                return null;
            }
            return File.ReadAllLines(IniPath).Select(l => l.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).LastOrDefault();
        }
    }
}
