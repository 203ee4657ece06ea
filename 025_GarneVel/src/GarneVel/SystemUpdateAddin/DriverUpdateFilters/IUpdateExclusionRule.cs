using Tvsu.Beans;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    /// <summary>
    /// One rule of the update exclusion filter: says whether an update is left out of the results.
    /// </summary>
    internal interface IUpdateExclusionRule
    {
        UpdateExclusionResult Evaluate(Update update);
    }
}
