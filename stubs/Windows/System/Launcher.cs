// Stand-in for WinRT Windows.System.Launcher: a URI launched (a protocol that opens an app) is written as a line,
// with the package asked for, to the launch log (environment variable LAUNCH_LOG, default <temp>/Evritra/launched.txt).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.System
{
    public sealed class LauncherOptions
    {
        public string TargetApplicationPackageFamilyName { get; set; }
    }

    public static class Launcher
    {
        private static readonly object Sync = new object();

        public static string LogFile
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LAUNCH_LOG");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "launched.txt") : path;
            }
        }

        public static Task<bool> LaunchUriAsync(Uri uri) => LaunchUriAsync(uri, null);

        public static Task<bool> LaunchUriAsync(Uri uri, LauncherOptions options)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, uri.AbsoluteUri + " " + options?.TargetApplicationPackageFamilyName + Environment.NewLine);
            }

            return Task.FromResult(true);
        }
    }
}
