/*
 * Persists the ignored-driver list as indented JSON in one file. Get and Set both collapse
 * duplicate entries through the nested comparer. It treats two entries as equal when their trimmed
 * versions match case-insensitively and their PnP ID sequences match case-insensitively in the
 * same order. Reads swallow errors while writes rethrow them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    internal sealed class IgnoredDriverFileStore : IIgnoredDriverStore
    {
        private readonly string _filePath;

        public IgnoredDriverFileStore(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// A missing file, blank content, a JSON null or any exception each yield an empty list, so
        /// unreadable data looks like no ignored drivers. Distinct keeps the first entry of each
        /// duplicate group.
        /// </summary>
        public List<IgnoredDriverRequest> Get()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new List<IgnoredDriverRequest>();
                }

                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<IgnoredDriverRequest>();
                }

                return (JsonConvert.DeserializeObject<List<IgnoredDriverRequest>>(json) ?? new List<IgnoredDriverRequest>())
                    .Distinct(new IgnoredDriverRequestComparer())
                    .ToList();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception in IgnoredDriverFileStore.Get. e:" + e.Message);
                return new List<IgnoredDriverRequest>();
            }
        }

        public void Set(List<IgnoredDriverRequest> ignoredDrivers)
        {
            try
            {
                // The directory is created when absent so the first save works without setup.
                // Exceptions are logged and then rethrown to the caller.
                var directoryPath = Path.GetDirectoryName(_filePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var json = JsonConvert.SerializeObject(
                    new HashSet<IgnoredDriverRequest>(ignoredDrivers ?? new List<IgnoredDriverRequest>(), new IgnoredDriverRequestComparer()),
                    Formatting.Indented);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception in IgnoredDriverFileStore.Set. e:" + e.Message);
                throw;
            }
        }

        private class IgnoredDriverRequestComparer : IEqualityComparer<IgnoredDriverRequest>
        {
            public bool Equals(IgnoredDriverRequest x, IgnoredDriverRequest y)
            {
                // A null on either side never equals anything, including another null.
                if (x == null || y == null)
                {
                    return false;
                }

                // Blank versions count as empty and others are trimmed, so " 1.2 " and "1.2"
                // compare equal. PnP IDs are compared element by element in order, so ["A","B"]
                // differs from ["B","A"].
                var xVersion = string.IsNullOrWhiteSpace(x.Version) ? string.Empty : x.Version.Trim();
                var yVersion = string.IsNullOrWhiteSpace(y.Version) ? string.Empty : y.Version.Trim();
                if (!string.Equals(xVersion, yVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return (x.PnpIds ?? Enumerable.Empty<string>()).SequenceEqual(y.PnpIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            }

            public int GetHashCode(IgnoredDriverRequest obj)
            {
                if (obj == null)
                {
                    return 0;
                }

                // Versions are trimmed and upper-cased, and PnP IDs are trimmed, upper-cased,
                // stripped of blanks and XOR-combined. As a result, differences only in case,
                // surrounding spaces or PnP ID order do not change the hash.
                var versionHash = (string.IsNullOrWhiteSpace(obj.Version) ? string.Empty : obj.Version.Trim().ToUpperInvariant()).GetHashCode();
                var pnpIdsHash = (obj.PnpIds ?? Enumerable.Empty<string>())
                    .Where(pnpId => !string.IsNullOrWhiteSpace(pnpId))
                    .Select(pnpId => pnpId.Trim().ToUpperInvariant())
                    .OrderBy(pnpId => pnpId, StringComparer.Ordinal)
                    .Aggregate(0, (current, pnpId) => current ^ pnpId.GetHashCode());

                return versionHash ^ pnpIdsHash;
            }
        }
    }
}
