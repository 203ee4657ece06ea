/*
 * Excludes updates that match entries a user has marked as ignored. The ignored list is read once
 * from an IIgnoredDriverStore when the rule is built. Evaluate then checks each entry against each
 * match strategy in order, and the first strategy that can handle an entry and matches the update
 * ends the search with an exclusion. A strategy that asks for it writes the update's Id into the
 * matched entry and saves the whole list, so the store records the package ID for that entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Tvsu.Beans;
using Tvsu.Gur;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    internal sealed class IgnoredDriverExclusionRule : IUpdateExclusionRule
    {
        private readonly IIgnoredDriverStore _ignoredDriverStore;
        private readonly List<IgnoredDriverRequest> _ignoredDrivers;
        private readonly IReadOnlyList<IIgnoredDriverMatchStrategy> _matchStrategies;

        /// <summary>
        /// Public construction uses only the driver-info strategy, which matches by PnP IDs and
        /// version.
        /// </summary>
        public IgnoredDriverExclusionRule(IIgnoredDriverStore ignoredDriverStore)
            : this(ignoredDriverStore, new IIgnoredDriverMatchStrategy[] { new DriverInfoIgnoredDriverMatchStrategy() })
        {
        }

        internal IgnoredDriverExclusionRule(
            IIgnoredDriverStore ignoredDriverStore,
            IEnumerable<IIgnoredDriverMatchStrategy> matchStrategies)
        {
            _ignoredDriverStore = ignoredDriverStore;
            // The list is a snapshot taken here, so later changes to the store are not seen by
            // this instance, but Evaluate mutates and saves this same list.
            _ignoredDrivers = ignoredDriverStore.Get();
            _matchStrategies = matchStrategies.ToList();
        }

        public UpdateExclusionResult Evaluate(Update update)
        {
            if (update == null || _ignoredDrivers.Count == 0)
            {
                return UpdateExclusionResult.NotExcluded;
            }

            foreach (var ignoredDriver in _ignoredDrivers)
            {
                foreach (var matchStrategy in _matchStrategies)
                {
                    if (!matchStrategy.CanHandle(ignoredDriver) || !matchStrategy.IsMatch(ignoredDriver, update))
                    {
                        continue;
                    }

                    // Saving happens before returning. With IgnoredDriverFileStore, Set logs and
                    // rethrows on failure, so a write error escapes from Evaluate instead of
                    // producing an exclusion.
                    if (matchStrategy.ShouldPersistPackageId)
                    {
                        ignoredDriver.PackageID = update.Id;
                        _ignoredDriverStore.Set(_ignoredDrivers);
                    }

                    return UpdateExclusionResult.Excluded($"[IgnoredDriver] UpdateId={update.Id} is ignored by the ignored driver filter.");
                }
            }

            return UpdateExclusionResult.NotExcluded;
        }

        internal interface IIgnoredDriverMatchStrategy
        {
            bool CanHandle(IgnoredDriverRequest ignoredDriver);
            bool IsMatch(IgnoredDriverRequest ignoredDriver, Update update);
            bool ShouldPersistPackageId { get; }
        }

        private sealed class PackageIdIgnoredDriverMatchStrategy : IIgnoredDriverMatchStrategy
        {
            public bool ShouldPersistPackageId => false;

            /// <summary>
            /// Applies only to entries that already carry a package ID, and the comparison with
            /// update.Id ignores case.
            /// </summary>
            public bool CanHandle(IgnoredDriverRequest ignoredDriver)
            {
                return ignoredDriver != null && !string.IsNullOrEmpty(ignoredDriver.PackageID);
            }

            public bool IsMatch(IgnoredDriverRequest ignoredDriver, Update update)
            {
                return update != null && ignoredDriver.PackageID.Equals(update.Id, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DriverInfoIgnoredDriverMatchStrategy : IIgnoredDriverMatchStrategy
        {
            public bool ShouldPersistPackageId => true;

            /// <summary>
            /// Requires a non-empty version and at least one PnP ID, because IsMatch builds a
            /// device description from both.
            /// </summary>
            public bool CanHandle(IgnoredDriverRequest ignoredDriver)
            {
                return ignoredDriver != null
                    && !string.IsNullOrEmpty(ignoredDriver.Version)
                    && ignoredDriver.PnpIds != null
                    && ignoredDriver.PnpIds.Count > 0;
            }

            public bool IsMatch(IgnoredDriverRequest ignoredDriver, Update update)
            {
                // Wraps the ignored entry as a single DeviceInformation holding its PnP IDs and
                // version, then calls EvalDriverVersionByHardwareIDByVersion for each of the
                // update's driver elements. Any true result is a match, and a null update or null
                // DriverElements gives no match.
                var egatherDetectionMethods = new EgatherDetectionMethods(null, false);
                var inBoxDriver = false;
                var resultDate = string.Empty;
                var deviceInformation = new Tvsu.Egather.EgatherParser.DeviceInformation[]
                {
                    new Tvsu.Egather.EgatherParser.DeviceInformation
                    {
                        HardwareIds = ignoredDriver.PnpIds.ToArray(),
                        DriverVersion = ignoredDriver.Version,
                    }
                };

                return update?.DriverElements != null
                    && update.DriverElements.Any(driverElement => egatherDetectionMethods.EvalDriverVersionByHardwareIDByVersion(
                        driverElement.HardwareID,
                        driverElement.Version,
                        string.Empty,
                        ref inBoxDriver,
                        ref resultDate,
                        deviceInformation));
            }
        }
    }
}
