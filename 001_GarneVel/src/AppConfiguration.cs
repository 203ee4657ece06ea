/*
 * Holds app-wide feature switches, development server URLs, extra trusted URLs and an app
 * identifier in one shared instance whose properties callers may overwrite.
 */
using System.Collections.Generic;
using GarneVel.Applicable;

namespace GarneVel
{
    public class AppConfiguration
    {
        public IAppApplicableDetector AppApplicableDetector { get; set; } = new DefaultAppApplicableDetector();
        public bool MetricsSupported { get; set; } = true;
        public bool CertPinSupported { get; set; } = true;
        public bool OnlineSupported { get; set; } = true;
        public bool PinToTaskbarSupported { get; set; } = true;
        public Dictionary<string, string> DevServerUrls { get; set; } = new Dictionary<string, string>();
        public List<string> AdditionalTrustUrls { get; set; } = new List<string>();
        /// <summary>
        /// Taken from the shell's package family name when Instance is first created.
        /// </summary>
        public string AppId { get; set; } = InjectionObject.VantageAPI.Instance.Shell.PackageFamilyName;

        public static AppConfiguration Instance { get; } = new AppConfiguration();
    }
}
