// Stand-in for WMI (System.Management): Win32_Processor from /proc/cpuinfo (one package).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal class Win32_Processor : WmiProvider
    {
        public override string ClassName => "Win32_Processor";

        public override IEnumerable<ManagementObject> GetInstances()
        {
            var lines = File.ReadAllLines("/proc/cpuinfo");
            string Field(string name) => lines.FirstOrDefault(l => l.StartsWith(name))?.Split(new[] { ':' }, 2)[1].Trim();
            var o = NewInstance("DeviceID", "CPU0");
            o.Values["Name"] = Field("model name") ?? "Processor";
            o.Values["Manufacturer"] = Field("vendor_id") ?? string.Empty;
            o.Values["NumberOfCores"] = uint.TryParse(Field("cpu cores"), out var cores) ? cores : (uint)Environment.ProcessorCount;
            o.Values["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount;
            o.Values["MaxClockSpeed"] = (uint)(double.TryParse(Field("cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? mhz : 0);
            o.Values["Architecture"] = (ushort)(Environment.Is64BitOperatingSystem ? 9 : 0);
            return new[] { o };
        }
    }
}
