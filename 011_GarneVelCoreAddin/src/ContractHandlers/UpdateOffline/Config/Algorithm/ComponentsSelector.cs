/*
 * Picks one version per component name for a staged rollout. Each random decision is remembered
 * per device in a candidate cache, so later runs stay consistent and only add devices when the
 * rollout percentage grows. For each name, candidates are popped from the top of the stack and the
 * first one ShouldUse accepts is returned; if none is accepted, a "0.0.0" placeholder at 100
 * percent is returned. The cache for a name is trimmed to the candidates evaluated in that run,
 * and the whole cache is saved once after every name is processed.
 */
using System;
using System.Collections.Generic;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public class ComponentsSelector
    {
        private readonly UpdateCandidateManager _candidateManager;

        public ComponentsSelector(string appId)
        {
            _candidateManager = new UpdateCandidateManager(appId);
        }

        public List<AppComponent> Select(Dictionary<string, Stack<AppComponent>> newSubscriptions)
        {
            var components = new List<AppComponent>();
            foreach (var subscription in newSubscriptions)
            {
                var comp = PickLastValidComponent(subscription.Key, subscription.Value);
                components.Add(comp);
            }

            // The trimming and updates above are in memory only; this single call persists them.
            _candidateManager.CacheCandidates();
            return components;
        }

        /// <summary>
        /// Returns true with probability luckyNum/total at thousandths resolution. For example, 20
        /// and 80 become 20000 and 80000; Next yields 0..79999, and values below 20000 give 25
        /// percent.
        /// </summary>
        private static bool AmILucky(float luckyNum, float total)
        {
            using var generator = new SecuredRandomGenerator();
            var realPercentage = (int) (luckyNum * 1000);
            var pieChart = (int) (total * 1000);
            return generator.Next(pieChart) < realPercentage;
        }

        private AppComponent PickLastValidComponent(string componentName, Stack<AppComponent> componentStack)
        {
            var evaluatedIds = new List<string>();
            var candidateCache = _candidateManager.GetCandidates(componentName);

            var fileName = string.Empty;
            var assigned = false;

            // This action rebuilds the name's cache from only the ids evaluated in this call.
            // Versions no longer offered, and candidates below the returned one that were never
            // popped, are dropped.
            using var disposeAction = new DisposeAction(() =>
            {
                var validCandidateCache = new Dictionary<string, UpdateCandidate>();
                foreach (var id in evaluatedIds)
                {
                    if (candidateCache.TryGetValue(id, out var item))
                    {
                        validCandidateCache[id] = item;
                    }
                }

                _candidateManager.UpdateCandidates(componentName, validCandidateCache);
            });

            while (componentStack.Count > 0)
            {
                var candidate = componentStack.Pop();

                if (!assigned)
                {
                    // The fallback placeholder keeps the file name of the top-of-stack candidate.
                    fileName = candidate.FileName; // below operation may change FileName, so store it first
                    assigned = true;
                }

                // The id hashes Filter together with Version, so the same version under a
                // different filter is tracked as a separate record.
                var candidateId = CvHelper.GetStringHash(candidate.Filter, candidate.Version);
                evaluatedIds.Add(candidateId);

                if (ShouldUse(candidate, candidateCache, candidateId)) return candidate;
            }


            return new AppComponent
            {
                Name = componentName,
                FileName = fileName,
                Version = "0.0.0",
                Percent = 100
            };
        }

        private bool ShouldUse(AppComponent candidate, Dictionary<string, UpdateCandidate> candidateCache, string componentId)
        {
            if (IsIllegalComponent(candidate))
            {
                LogUtil.Logger.Warn($"{candidate.Name}: Illegal component or action!!!");
                return false;
            }

            // A first-seen candidate rolls once against its full percentage, because ShouldPick
            // treats a missing record as 0 percent previously.
            if (!candidateCache.TryGetValue(componentId, out var evaluatedCandidate))
            {
                evaluatedCandidate = new UpdateCandidate
                {
                    Version = candidate.Version,
                    Filter = candidate.Filter,
                    Percent = candidate.Percent,
                    Picked = ShouldPick(null, candidate)
                };
            }

            // For a record just created, the stored and current percentages are equal, so this
            // keeps the roll just made. For a cached record, it rolls again only if the rollout
            // grew and the device was not picked.
            evaluatedCandidate.Picked = ShouldPick(evaluatedCandidate, candidate);
            candidateCache[componentId] = evaluatedCandidate;
            return evaluatedCandidate.Picked;
        }

        private bool ShouldPick(UpdateCandidate evaluatedCandidate, AppComponent candidate)
        {
            // A null percentage counts as 100, meaning a full rollout; a missing record counts as
            // 0.
            var previousPercentage = (evaluatedCandidate == null ? 0 : evaluatedCandidate.Percent) ?? 100;
            var currentPercentage = candidate.Percent ?? 100;

            // A rollout that did not grow, or that shrank, or a device already picked, keeps the
            // earlier outcome; with no earlier record this returns false.
            if (previousPercentage >= currentPercentage || evaluatedCandidate?.Picked == true)
            {
                return evaluatedCandidate?.Picked ?? false;
            }

            // The stored percentage is raised to the current one, so the next run measures growth
            // from here.
            if (evaluatedCandidate != null)
            {
                evaluatedCandidate.Percent = candidate.Percent;
            }

            // For example, a change from 20 to 50 for an unpicked device gives a chance of 30/80,
            // or 37.5 percent. Overall, 20 + 80 × 0.375 = 50 percent of devices end up picked.
            var luckyBalls = currentPercentage - previousPercentage;
            var ballAmount = 100 - previousPercentage;
            return AmILucky(luckyBalls, ballAmount);
        }

        private bool IsIllegalComponent(AppComponent component)
        {
            // Rejects percentages outside 0..100 and rollbacks at less than 100 percent; a null
            // Percent fails every comparison and is therefore legal.
            return (component.Percent < 100 && component.RollbackFrom != null) || component.Percent < 0 || component.Percent > 100;
        }
    }
}
