/*
 * Immutable outcome of an exclusion rule, holding a flag and a reason. One shared NotExcluded
 * instance carries an empty reason, and a null reason is always stored as empty.
 */
namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    internal sealed class UpdateExclusionResult
    {
        public static UpdateExclusionResult NotExcluded { get; } = new UpdateExclusionResult(false, string.Empty);

        public bool IsExcluded { get; }
        public string Reason { get; }

        public UpdateExclusionResult(bool isExcluded, string reason)
        {
            IsExcluded = isExcluded;
            Reason = reason ?? string.Empty;
        }

        public static UpdateExclusionResult Excluded(string reason)
        {
            return new UpdateExclusionResult(true, reason);
        }
    }
}
