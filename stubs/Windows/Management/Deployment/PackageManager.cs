// Stand-in for WinRT Windows.Management.Deployment.PackageManager: the packages installed for the user, from the
// WinRT device-state file ("packages").
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName) =>
            (WinRTDeviceState.Get("packages") ?? new Newtonsoft.Json.Linq.JArray())
                .Where(p => string.Equals((string)p["familyName"], packageFamilyName, StringComparison.OrdinalIgnoreCase))
                .Select(p => new Package((string)p["familyName"], Version.Parse((string)p["version"] ?? "1.0.0.0")))
                .ToList();
    }
}
