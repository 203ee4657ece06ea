using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// The image file and the parent of a running process, read from the system's process table (/proc where the
    /// system has one) or from the process's main module. Null or 0 when the process is gone or cannot be read.
    /// </summary>
    public static class ProcessHelper
    {
        private static readonly bool HasProcFs = Directory.Exists("/proc/self");

        public static string GetProcessFullPath(uint pid)
        {
            return GetProcessFullPath((int)pid);
        }

        public static string GetProcessFullPath(int pid)
        {
            try
            {
                return HasProcFs ? ReadLink($"/proc/{pid}/exe") : GetProcessFullPath2(pid);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The same path found a second way (the process's main module), so callers can compare the two.
        /// </summary>
        public static string GetProcessFullPath2(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return process.MainModule?.FileName;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static int GetParentProcessId(int pid)
        {
            try
            {
                if (HasProcFs)
                {
                    // Fields after the command name, which is in parentheses and may hold spaces: state, ppid, ...
                    var stat = File.ReadAllText($"/proc/{pid}/stat");
                    return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                }

                using (var query = new System.Management.ManagementObjectSearcher(
                    $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    return query.Get().Cast<System.Management.ManagementObject>()
                        .Select(o => Convert.ToInt32(o["ParentProcessId"])).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);
    }
}
