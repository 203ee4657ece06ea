// Stand-in for the graphics drivers' colour-temperature interfaces (Intel IGCL/CUI, AMD ADL, the VGA driver
// attributes) and the panel colour calibration, which this machine lacks. One device-state file of "key=value"
// lines ($PLATFORM_CT_STATE, else /tmp/PlatformInterface.state) says which driver is present and holds the
// panel's colour temperature; a temperature set is the one read back. Keys: intel (igcl, cui or none),
// amd (present or none), amd_driver (version), ct (Kelvin). Missing file: Intel IGCL present, no AMD, 6500 K.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PlatformInterface
{
    internal static class DeviceState
    {
        private static readonly object Lock = new object();
        private static string Path => Environment.GetEnvironmentVariable("PLATFORM_CT_STATE") is string p && p.Length > 0
            ? p : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PlatformInterface.state");

        public static string Get(string key, string fallback)
        {
            lock (Lock)
            {
                return Read().TryGetValue(key, out var value) ? value : fallback;
            }
        }

        public static void Set(string key, string value)
        {
            lock (Lock)
            {
                var state = Read();
                state[key] = value;
                File.WriteAllLines(Path, state.Select(kv => kv.Key + "=" + kv.Value));
            }
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(Path)
                ? File.ReadAllLines(Path).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
                : new Dictionary<string, string>();
        }

        public static double Ct => double.Parse(Get("ct", "6500"), CultureInfo.InvariantCulture);
    }

    /// <summary>Intel driver client: Initialize gives 0 with IGCL, 1 with CUI only, -1 without an Intel driver.</summary>
    public class IntelInterfaceClient
    {
        public int Initialize()
        {
            switch (DeviceState.Get("intel", "igcl"))
            {
                case "igcl": return 0;
                case "cui": return 1;
                default: return -1;
            }
        }

        public void UnInitialize()
        {
        }

        public double GetColorTemperature() => DeviceState.Ct;

        /// <summary>Moves the panel from current to target Kelvin.</summary>
        public void SetColorTemperature(int target, int current) => DeviceState.Set("ct", target.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>AMD ADL client: Initialize gives 0 when the driver is present.</summary>
    public class ADLInterfaceClient
    {
        public int Initialize() => DeviceState.Get("amd", "none") == "present" ? 0 : -1;

        public void UnInitialize()
        {
        }

        /// <summary>True from driver 20.50 on.</summary>
        public bool CheckDriverVersion() => Version.TryParse(DeviceState.Get("amd_driver", "0.0"), out var v) && v >= new Version(20, 50);

        public double GetColorTemperature() => DeviceState.Ct;

        public void SetColorTemperature(int target, int current) => DeviceState.Set("ct", target.ToString(CultureInfo.InvariantCulture));
    }

    public class CVGADriverAttributes
    {
        public bool GetVGADriverAvailable() => DeviceState.Get("intel", "igcl") != "none" || DeviceState.Get("amd", "none") == "present";
    }
}

/// <summary>Panel colour calibration of allow-listed machines (same device state).</summary>
public class ColorCalibration
{
    public double GetColorTemperature(bool current) => PlatformInterface.DeviceState.Ct;

    public void SetColorTemperature(int target, int current, int step) =>
        PlatformInterface.DeviceState.Set("ct", target.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
