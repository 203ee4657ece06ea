using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GarneVel.SetupUtility.Helpers
{
    /// <summary>
    /// Cab and 7z archives through the system's archivers (expand/7z on Windows, cabextract/7z elsewhere).
    /// Entry masks are archive paths with wildcards, several separated by spaces.
    /// </summary>
    public static class UnZipHelper
    {
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static bool ExtractCabPackage(string cabPath, string destination)
        {
            Directory.CreateDirectory(destination);
            return OnWindows
                ? Run("expand.exe", $"\"{cabPath}\" -F:* \"{destination}\"", out _)
                : Run("cabextract", $"-q -d \"{destination}\" \"{cabPath}\"", out _);
        }

        public static bool ExtractSpecificFiles(string archivePath, string masks, string destination)
        {
            Directory.CreateDirectory(destination);
            var entries = string.Join(" ", masks.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(m => $"\"{m}\""));
            return Run("7z", $"x -y \"-o{destination}\" \"{archivePath}\" {entries} -r", out _);
        }

        /// <summary>
        /// The archive's entries (backslash-separated paths) that match the mask.
        /// </summary>
        public static IEnumerable<string> List7ZArchives(string archivePath, string mask)
        {
            if (!Run("7z", $"l -slt \"{archivePath}\" \"{mask}\" -r", out var listing))
            {
                return Enumerable.Empty<string>();
            }

            return listing.Split('\n').Where(l => l.StartsWith("Path = ")).Skip(1)
                .Select(l => l.Substring("Path = ".Length).Trim().Replace('/', '\\')).ToList();
        }

        private static bool Run(string program, string arguments, out string output)
        {
            output = string.Empty;
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(program, arguments)
                       {
                           UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                       }))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"{program} {arguments}: {e.Message}");
                return false;
            }
        }
    }
}
