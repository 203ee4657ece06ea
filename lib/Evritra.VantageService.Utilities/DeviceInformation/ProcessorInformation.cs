using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public class ProcessorInformation
    {
        /// <summary>
        /// "ARM" on ARM processors, "x86" on Intel and AMD ones (32 or 64 bit), as the cloud config names them.
        /// </summary>
        public string ProcessorArchitecture
        {
            get
            {
                var arch = RuntimeInformation.OSArchitecture;
                return arch == Architecture.Arm || arch == Architecture.Arm64 ? "ARM" : "x86";
            }
        }

        /// <summary>
        /// The processor's instruction set as the OS names it: X86, X64, ARM, ARM64.
        /// </summary>
        public string ProcessorType => RuntimeInformation.OSArchitecture.ToString().ToUpperInvariant();

        /// <summary>
        /// The processor's model name.
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
                        return line?.Substring(line.IndexOf(':') + 1).Trim() ?? string.Empty;
                    }

                    return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
}
