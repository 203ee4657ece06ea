// Stand-in for WMI (System.Management): Win32_Process from /proc. A Mono program's Name is its .exe (as Windows
// names it), any other process's the name of its executable. Methods: GetOwner (the user owning the process) and
// Terminate (SIGTERM).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    internal class Win32_Process : WmiProvider
    {
        public override string ClassName => "Win32_Process";

        public override IEnumerable<ManagementObject> GetInstances()
        {
            var bootTime = BootTime();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out var pid))
                    continue;
                ManagementObject o;
                try
                {
                    var stat = File.ReadAllText(dir + "/stat");
                    var comm = stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1);
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    var args = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    var exe = ReadLink(dir + "/exe");
                    var program = args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                                                   && Path.GetFileName(exe ?? string.Empty).StartsWith("mono"));
                    var name = program != null ? Path.GetFileName(program) : exe != null ? Path.GetFileName(exe) : comm;
                    o = NewInstance("Handle", pid.ToString(CultureInfo.InvariantCulture));
                    o.Values["ProcessId"] = pid;
                    o.Values["ParentProcessId"] = uint.Parse(fields[1], CultureInfo.InvariantCulture);
                    o.Values["Name"] = name;
                    o.Values["Caption"] = name;
                    o.Values["ExecutablePath"] = program != null ? Path.GetFullPath(program) : exe;
                    o.Values["CommandLine"] = args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
                    o.Values["CreationDate"] = bootTime.AddSeconds(double.Parse(fields[19], CultureInfo.InvariantCulture) / 100)
                        .ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
                    o.Values["SessionId"] = 1u;
                }
                catch (Exception)
                {
                    continue; // the process ended while it was read
                }
                yield return o;
            }
        }

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (target == null)
                return null;
            var outParams = new ManagementBaseObject("__PARAMETERS");
            var pid = (uint)target["ProcessId"];
            switch (methodName)
            {
                case "GetOwner":
                    var uid = File.ReadAllLines($"/proc/{pid}/status").FirstOrDefault(l => l.StartsWith("Uid:"))?.Split('\t')[1];
                    var user = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid)?[0];
                    outParams.Values["User"] = user;
                    outParams.Values["Domain"] = Environment.MachineName;
                    outParams.Values["ReturnValue"] = user == null ? 8u : 0u;
                    return outParams;
                case "Terminate":
                    outParams.Values["ReturnValue"] = kill((int)pid, 15) == 0 ? 0u : 2u;
                    return outParams;
                default:
                    return null;
            }
        }

        private static DateTime BootTime()
        {
            var btime = File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime "));
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(btime.Substring(6), CultureInfo.InvariantCulture)).UtcDateTime;
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length <= 0 ? null : Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
    }
}
