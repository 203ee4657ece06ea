using Evritra.VantageService.Utilities.DeviceInformation;
using GarneVel.Views;
using Newtonsoft.Json.Linq;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The user agent the web UI sees: the browser's own plus "Baiying/&lt;version&gt;" and the plugin's suffix, set through the
    /// DevTools method Emulation.setUserAgentOverride; the device facts as JSON (BaiyingUserAgent).
    /// </summary>
    public static class WebView2DevToolsProtocolHelper
    {
        public const string SetUserAgentOverride = "Emulation.setUserAgentOverride";
        private const string BrowserUserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";

        public static string BaiyingUserAgentSuffix { get; set; } = string.Empty;

        /// <summary>The device facts the web UI reads (version, serial number, model, machine type, maker, PC name).</summary>
        public static string GetBaiyingUesrAgent()
        {
            var version = Features.Metrics.Helper.MetricPacker.GetAppXVersion();
            return new BaiyingUserAgent
            {
                verisonCode = version,
                versionCode = version,
                sn = Device.Smbios.EvritraSerialNumber,
                model = Device.Smbios.Family,
                mtm = Device.Smbios.Mtm,
                manufacture = Device.Smbios.Manufacturer,
                pcName = Environment.MachineName
            }.ToJson();
        }

        /// <summary>The full user agent string.</summary>
        public static string GetBaiyingUesrAgent2()
        {
            var suffix = string.IsNullOrEmpty(BaiyingUserAgentSuffix) ? string.Empty : " " + BaiyingUserAgentSuffix;
            return $"{BrowserUserAgent} Baiying/{Features.Metrics.Helper.MetricPacker.GetAppXVersion()}{suffix}";
        }

        /// <summary>The parameters of Emulation.setUserAgentOverride.</summary>
        public static string GetUserAgentData()
        {
            return new JObject { ["userAgent"] = GetBaiyingUesrAgent2() }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
