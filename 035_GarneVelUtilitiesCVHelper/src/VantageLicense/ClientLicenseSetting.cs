/*
 * Settings read from JSON that name the applications which need a license. ClientLicenseValidator
 * receives an instance through SetLicenseSettings and matches lowercased file names against
 * LicenseRequiredApps.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.Utilities.CVHelper.VantageLicense
{
    public class ClientLicenseSetting
    {
        [JsonProperty("license-required-apps")]
        public HashSet<string> LicenseRequiredApps
        {
            get { return _licenseRequiredApps; }
            // The setter merges into the existing set instead of replacing it, so repeated
            // assignments accumulate. Null items are skipped and the rest are lowercased to match
            // IsLicenseRequired; a null value makes the foreach throw.
            set
            {
                foreach (var item in value)
                {
                    if (item != null)
                    {
                        _licenseRequiredApps.Add(item.ToLowerInvariant());
                    }
                }
            }
        }

        [JsonProperty("revoked-licenseId")] 
        public HashSet<string> RevokedLicenseId { get; set; }

        private readonly HashSet<string> _licenseRequiredApps = new HashSet<string>();
    }
}
