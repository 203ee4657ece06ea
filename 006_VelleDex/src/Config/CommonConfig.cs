using System.IO;
using System.Reflection;
using Evritra.VantageService.Utilities;

namespace VelleDex.Config
{
    /// <summary>
    /// Where machine fix keeps its files: the policy file and the detection modules beside the addin's dll, the issue
    /// and notice policy databases in the CalmeZo data folder that the system and the user addin share; and the
    /// service whose exe alone may call the system addin.
    /// </summary>
    public static class CommonConfig
    {
        public const string ServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\EvritraVantageService";

        public const string AllowedExeName = "Evritra.VantageService.Console.exe";

        private static string AddinFolder => Path.GetDirectoryName(typeof(CommonConfig).Assembly.Location);

        private static string DataFolder
        {
            get
            {
                var folder = Path.Combine(VantageConfigUtil.ConfigurationRoot, "AddinData", "CalmeZo");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string DeterminePolicyPath() => Path.Combine(AddinFolder, "Config", "MachineFixPolicy.xml");

        public static string DetermineModulesPath() => AddinFolder;

        public static string DetermineDatabasePath() => Path.Combine(DataFolder, "MachineFixIssues.db");

        public static string DetermineNoticePolicyDatabasePath() => Path.Combine(DataFolder, "NoticePolicy.db");
    }
}
