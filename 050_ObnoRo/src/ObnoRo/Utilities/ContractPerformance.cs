using System.Diagnostics;
using Evritra.VantageService.Utilities;

namespace ObnoRo.Utilities
{
    /// <summary>
    /// How long the widget host ran, from its start to the end of its work, written to the log.
    /// </summary>
    public static class ContractPerformance
    {
        public static void Stop()
        {
            var process = Process.GetCurrentProcess();
            LogUtil.Logger.Info($"ObnoRo ran {(long)(System.DateTime.Now - process.StartTime).TotalMilliseconds} ms");
        }
    }
}
