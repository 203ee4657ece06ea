/*
 * Decides whether a driver update should be excluded by comparing its PnP IDs with a fixed set of
 * hardware IDs given at construction. EvalPnPID from EgatherDetectionMethods makes the comparison.
 * A miss produces an exclusion with a reason, while a hit or an empty ID set keeps the update.
 */
using System;

using Evritra.VantageService.Utilities;
using Tvsu.Gur;

namespace GarneVel.SystemUpdateAddin.DriverUpdateFilters
{
    internal sealed class HardwareIdExclusionRule : IUpdateExclusionRule
    {
        private readonly string[] _hardwareIds;

        public HardwareIdExclusionRule(string[] hardwareIds)
        {
            // A null array is stored as empty, so Evaluate treats it as no filter and never
            // excludes.
            _hardwareIds = hardwareIds ?? Array.Empty<string>();
        }

        public UpdateExclusionResult Evaluate(Tvsu.Beans.Update update)
        {
            if (update == null || _hardwareIds.Length == 0)
            {
                return UpdateExclusionResult.NotExcluded;
            }

            var updatePnpIds = update.PnpIds?.ToArray() ?? Array.Empty<string>();

            LogUtil.Logger.Info($"[PnPIdMatch] Start matching: UpdateId={update.Id}, PnpIds=[{string.Join(",", updatePnpIds)}], HwIds=[{string.Join(",", _hardwareIds)}]");

            var ruleAllDrivers = new EgatherDetectionMethods(null, false);
            if (!ruleAllDrivers.EvalPnPID(updatePnpIds, _hardwareIds))
            {
                return UpdateExclusionResult.Excluded($"[PnPIdMatch] No match found for UpdateId={update.Id}");
            }

            LogUtil.Logger.Info($"[PnPIdMatch] Match found for UpdateId={update.Id}");
            return UpdateExclusionResult.NotExcluded;
        }
    }
}
