using System;
using System.Diagnostics;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Starts programs in the logged-on user's session; here the host already runs in it.
    /// </summary>
    public class ProcessLauncher : IDisposable
    {
        public Process LaunchUserProcess(string path, string arguments)
        {
            return Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
        }

        public void Dispose()
        {
        }
    }
}
