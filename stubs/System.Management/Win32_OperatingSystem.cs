// Stand-in for WMI (System.Management): Win32_OperatingSystem (its caption and memory, the properties the callers
// select) from /etc/os-release and /proc/meminfo.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal class Win32_OperatingSystem : WmiProvider
    {
        public override string ClassName => "Win32_OperatingSystem";

        public override IEnumerable<ManagementObject> GetInstances()
        {
            var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release") : new string[0];
            var caption = release.FirstOrDefault(l => l.StartsWith("PRETTY_NAME="))?.Substring(12).Trim('"') ?? "Linux";
            var memory = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(f => f[0], f => ulong.Parse(f[1], CultureInfo.InvariantCulture));
            var o = NewInstance("Name", caption);
            o.Values["Caption"] = caption;
            o.Values["TotalVisibleMemorySize"] = memory["MemTotal"];
            o.Values["FreePhysicalMemory"] = memory["MemAvailable"];
            return new[] { o };
        }
    }
}
