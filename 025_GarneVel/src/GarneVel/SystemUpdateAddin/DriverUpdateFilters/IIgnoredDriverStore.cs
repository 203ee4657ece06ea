using System.Collections.Generic;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    /// <summary>
    /// Where the drivers the user chose to ignore are kept.
    /// </summary>
    internal interface IIgnoredDriverStore
    {
        List<IgnoredDriverRequest> Get();

        void Set(List<IgnoredDriverRequest> ignoredDrivers);
    }
}
