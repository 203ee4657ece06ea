using System.Diagnostics;
using System.Management;

namespace Utilities
{
    internal static class ProcessExtensions
    {
        /// <summary>The process's command line (WMI Win32_Process); empty when it can't be read.</summary>
        public static string GetCommandLine(this Process process)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
                foreach (ManagementObject item in searcher.Get())
                {
                    return item["CommandLine"]?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"GetCommandLine({process.Id}) failed: {ex.Message}");
            }
            return string.Empty;
        }
    }
}
