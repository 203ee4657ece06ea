// Stand-in for WMI (System.Management): Win32_Process from /proc (the ids, name and command line the callers read). A
// Mono program's Name is its .exe (as Windows names it), any other process's the name of its executable.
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
                    o.Values["CommandLine"] = args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
                }
                catch (Exception)
                {
                    continue; // the process ended while it was read
                }
                yield return o;
            }
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length <= 0 ? null : Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);
    }
}
