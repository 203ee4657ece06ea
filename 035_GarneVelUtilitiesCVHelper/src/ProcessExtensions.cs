/*
 * Extension methods on Process that look up its parent process id and its executable path through
 * ProcessHelper. IsParentProcessTrusted passes the parent's path to CvHelper.IsAssemblyTrusted and
 * discards that method's out detail.
 */
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities.ProcessUtil;
using System.Diagnostics;

namespace GarneVel.Utilities.CVHelper
{
    public static class ProcessExtensions
    {
        public static bool IsParentProcessTrusted(this Process process)
        {
            return CvHelper.IsAssemblyTrusted(
                ProcessHelper.GetProcessFullPath(process.ParentProcessId()),
                out _);
        }

        public static int ParentProcessId(this Process process)
        {
            return ProcessHelper.GetParentProcessId(process.Id);
        }

        public static string ProcessPath(this Process process)
        {
            // A path lookup that yields null becomes an empty string.
            return ProcessHelper.GetProcessFullPath(process.Id) ?? string.Empty;
        }
    }
}
