using System;
using System.IO;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Where the service keeps its data on this machine: &lt;ProgramData&gt;\Evritra\Vantage, with the addins under
    /// Addins. ProgramData is the variable of that name when it is set (Windows always sets it; elsewhere it names
    /// the folder to use), else the common application data folder.
    /// </summary>
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot { get; } = Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Evritra",
            "Vantage");

        public static string ServiceConfigRoot => ConfigurationRoot;

        public static string AddinRootFolder => Path.Combine(ConfigurationRoot, "Addins");
    }
}
