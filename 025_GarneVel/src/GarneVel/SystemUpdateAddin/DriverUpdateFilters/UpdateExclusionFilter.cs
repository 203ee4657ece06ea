/*
 * Checks an update against an ordered set of exclusion rules and returns the first result that
 * excludes it; a null update, no rules, or no excluding result gives the not-excluded result.
 */
using System.Collections.Generic;
using System.Linq;
using Tvsu.Beans;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    internal sealed class UpdateExclusionFilter
    {
        private readonly IReadOnlyList<IUpdateExclusionRule> _filterRules;

        public UpdateExclusionFilter(IEnumerable<IUpdateExclusionRule> filterRules)
        {
            // The rules are copied into a list once, and a null argument means no rules.
            _filterRules = (filterRules ?? Enumerable.Empty<IUpdateExclusionRule>()).ToList();
        }

        public UpdateExclusionResult Evaluate(Update update)
        {
            if (update == null)
            {
                return UpdateExclusionResult.NotExcluded;
            }

            foreach (IUpdateExclusionRule rule in _filterRules)
            {
                UpdateExclusionResult result = rule.Evaluate(update);
                // A null result counts as not excluded, and rules after the first excluding one
                // are not run.
                if (result != null && result.IsExcluded)
                {
                    return result;
                }
            }

            return UpdateExclusionResult.NotExcluded;
        }

        public bool ShouldExclude(Update update)
        {
            return Evaluate(update).IsExcluded;
        }
    }
}
