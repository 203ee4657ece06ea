// Stand-in for WinRT Windows.System.Launcher: no protocol handlers are registered here, so each URI launched is
// written, one line per launch, to launched-uris.txt in the launch folder (environment variable LAUNCH_FOLDER,
// default <temp>/Evritra/launched), where a try reads what would have opened.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public static class Launcher
    {
        private static readonly object Sync = new object();

        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            var folder = Environment.GetEnvironmentVariable("LAUNCH_FOLDER");
            folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "Evritra", "launched") : folder;
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "launched-uris.txt"), uri.OriginalString + Environment.NewLine);
            }

            return new AsyncOperation<bool>(Task.FromResult(true));
        }
    }
}
