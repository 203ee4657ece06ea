/*
 * JSON model of a license payload. ClientLicenseValidator fills it through
 * Serialization<ClientLicense>.FromJson from a token whose signature has already been verified,
 * and reads only License.Addins. With NullValueHandling.Ignore, null properties are left out when
 * writing, and explicit JSON nulls leave the property at its default when reading.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GarneVel.Utilities.CVHelper.VantageLicense
{
    public class ClientLicense : Serialization<ClientLicense>
    {
        [JsonProperty("issuer", NullValueHandling = NullValueHandling.Ignore)]
        public string Issuer { get; set; }

        [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
        public string Subject { get; set; }

        [JsonProperty("issueDate", NullValueHandling = NullValueHandling.Ignore)]
        public string IssueDate { get; set; }

        [JsonProperty("licenseId", NullValueHandling = NullValueHandling.Ignore)]
        public string LicenseId { get; set; }

        [JsonProperty("license", NullValueHandling = NullValueHandling.Ignore)]
        public LicenseInfo License { get; set; }

        /// <summary>
        /// Nested "license" object naming the application and what it may use.
        /// </summary>
        public class LicenseInfo
        {
            [JsonProperty("appId", NullValueHandling = NullValueHandling.Ignore)]
            public string AppId { get; set; }

            [JsonProperty("appPfn", NullValueHandling = NullValueHandling.Ignore)]
            public string AppPfn { get; set; }

            /// <summary>
            /// Kept as a set, so duplicate add-in names collapse into one; the default string
            /// comparer is case-sensitive.
            /// </summary>
            [JsonProperty("addins", NullValueHandling = NullValueHandling.Ignore)]
            public HashSet<string> Addins { get; set; }

            [JsonProperty("entries", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Entries { get; set; }

            [JsonProperty("installLocations", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> InstallLocations { get; set; }
        }
    }
}
