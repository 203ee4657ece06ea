using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarneVel.SetupUtility.Helpers
{
    public static class UwpHelper
    {
        private static readonly string[] VantageFamilies =
        {
            "E046963F.EvritraCompanion_", "E046963F.EvritraSettingsforEnterprise_",
        };

        /// <summary>
        /// The install folders of the companion apps' store packages (none where the system has no store apps).
        /// </summary>
        public static IEnumerable<string> GetVantageInstalledFolders()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            if (!Directory.Exists(root))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetDirectories(root).Where(d =>
                VantageFamilies.Any(f => Path.GetFileName(d).StartsWith(f.Substring(0, f.Length - 1), StringComparison.OrdinalIgnoreCase)));
        }
    }
}
