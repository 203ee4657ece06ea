using System;
using System.Linq;
using Tvsu.Egather;

namespace Tvsu.Gur
{
    /// <summary>
    /// Detection rules of the update engine evaluated against the devices of this machine.
    /// </summary>
    public class EgatherDetectionMethods
    {
        private readonly EgatherParser.DeviceInformation[] _devices;
        private readonly bool _log;

        public EgatherDetectionMethods(EgatherParser.DeviceInformation[] devices, bool log)
        {
            _devices = devices ?? new EgatherParser.DeviceInformation[0];
            _log = log;
        }

        /// <summary>
        /// True when one of the update's PnP ids is one of the hardware ids (case-insensitive; an id of the
        /// update that ends in '*' matches every hardware id it begins).
        /// </summary>
        public bool EvalPnPID(string[] pnpIds, string[] hardwareIds)
        {
            if (pnpIds == null || hardwareIds == null)
            {
                return false;
            }
            return pnpIds.Any(p => hardwareIds.Any(h => PnpIdMatches(p, h)));
        }

        /// <summary>
        /// True when one of the devices carries one of the rule's hardware ids and its installed driver has the
        /// rule's version ("1.2" exact, "1.2^" that version or later, "^1.2" up to that version).
        /// </summary>
        public bool EvalDriverVersionByHardwareIDByVersion(string[] hardwareIds, string version, string date,
            ref bool inBoxDriver, ref string resultDate, EgatherParser.DeviceInformation[] devices)
        {
            inBoxDriver = false;
            resultDate = date ?? string.Empty;
            if (hardwareIds == null || string.IsNullOrEmpty(version))
            {
                return false;
            }
            foreach (var device in devices ?? _devices)
            {
                if (device?.HardwareIds == null || !device.HardwareIds.Any(h => hardwareIds.Any(r => PnpIdMatches(r, h))))
                {
                    continue;
                }
                if (VersionMatches(version, device.DriverVersion))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool PnpIdMatches(string ruleId, string hardwareId)
        {
            if (string.IsNullOrEmpty(ruleId) || string.IsNullOrEmpty(hardwareId))
            {
                return false;
            }
            if (ruleId.EndsWith("*"))
            {
                return hardwareId.StartsWith(ruleId.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(ruleId, hardwareId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool VersionMatches(string rule, string installed)
        {
            if (string.IsNullOrEmpty(installed))
            {
                return false;
            }
            if (rule.EndsWith("^"))
            {
                return CompareVersions(installed, rule.TrimEnd('^')) >= 0;
            }
            if (rule.StartsWith("^"))
            {
                return CompareVersions(installed, rule.TrimStart('^')) <= 0;
            }
            return CompareVersions(installed, rule) == 0;
        }

        private static int CompareVersions(string a, string b)
        {
            var pa = a.Split('.');
            var pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x, y;
                var sa = i < pa.Length ? pa[i].Trim() : "0";
                var sb = i < pb.Length ? pb[i].Trim() : "0";
                int c = long.TryParse(sa, out x) && long.TryParse(sb, out y) ? x.CompareTo(y) : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }
    }
}
