/*
 * Works out what changed between two versions of the hypothesis configuration. ChoiceDiff compares
 * one group's choices by name and Percentage, and HypothesisDiff compares whole configurations by
 * group name and by each group's ToXml() output. Both types start from empty collections set by
 * their private constructors and are filled only by their static Diff methods. A null old side
 * puts every new name under inserted, and a null new side puts every old name under removed.
 * Results carry names only, with no percentages or group contents.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Diff
{
    /// <summary>
    /// Puts each choice name into exactly one of five arrays. A name present in both groups goes to
    /// increased, decreased or untouched, depending on how its Percentage compares.
    /// </summary>
    public class ChoiceDiff : Serialization<ChoiceDiff>
    {
        public string[] InsertedChoices { get; private set; }

        public string[] RemovedChoices { get; private set; }

        public string[] IncreasedChoices { get; private set; }

        public string[] DecreasedChoices { get; private set; }

        public string[] UntouchedChoices { get; private set; }

        private ChoiceDiff()
        {
            InsertedChoices = new string[0];
            RemovedChoices = new string[0];
            IncreasedChoices = new string[0];
            DecreasedChoices = new string[0];
            UntouchedChoices = new string[0];
        }

        /// <summary>
        /// Walks newGroup.Choices to find inserted and changed names, then walks oldGroup.Choices
        /// to find removed names. Example: old {A:50, B:50} and new {A:60, C:40} give inserted [C],
        /// increased [A] and removed [B], with decreased and untouched empty.
        /// </summary>
        public static ChoiceDiff Diff(HypothesisGroup newGroup, HypothesisGroup oldGroup)
        {
            var diff = new ChoiceDiff();
            if (oldGroup == null)
            {
                // When both groups are null, the null-conditional leaves InsertedChoices null
                // instead of the empty array set by the constructor.
                diff.InsertedChoices = newGroup?.ChoicesMap.Keys.ToArray();
                return diff;
            }

            if (newGroup == null)
            {
                diff.RemovedChoices = oldGroup.ChoicesMap.Keys.ToArray();
                return diff;
            }

            var insertedChoices = new List<string>();
            var removedChoices = new List<string>();
            var increasedChoices = new List<string>();
            var decreaedChoices = new List<string>();
            var untouchedChoices = new List<string>();
            foreach (var newChoice in newGroup.Choices)
            {
                var name = newChoice.Name;
                if (!oldGroup.ChoicesMap.ContainsKey(name))
                {
                    insertedChoices.Add(name);
                    continue;
                }

                // The Choices setter has already clamped the Percentage values on these Choice
                // objects, so the comparison sees clamped numbers on both sides.
                if (newChoice.Percentage > oldGroup.ChoicesMap[name].Percentage)
                {
                    increasedChoices.Add(name);
                    continue;
                }

                if (newChoice.Percentage < oldGroup.ChoicesMap[name].Percentage)
                {
                    decreaedChoices.Add(name);
                    continue;
                }

                untouchedChoices.Add(name);
            }

            foreach (var oldChoice in oldGroup.Choices)
            {
                var name = oldChoice.Name;
                if (!newGroup.ChoicesMap.ContainsKey(name))
                {
                    removedChoices.Add(name);
                }
            }

            diff.InsertedChoices = insertedChoices.ToArray();
            diff.RemovedChoices = removedChoices.ToArray();
            diff.IncreasedChoices = increasedChoices.ToArray();
            diff.DecreasedChoices = decreaedChoices.ToArray();
            diff.UntouchedChoices = untouchedChoices.ToArray();
            return diff;
        }
    }

    /// <summary>
    /// A group counts as modified when its serialized text differs; the result does not say which
    /// part changed.
    /// </summary>
    public class HypothesisDiff : Serialization<HypothesisDiff>
    {
        public List<string> InsertedGroups { get; }

        public List<string> RemovededGroups { get; }

        public List<string> ModifiedGroups { get; }

        private HypothesisDiff()
        {
            InsertedGroups = new List<string>();
            RemovededGroups = new List<string>();
            ModifiedGroups = new List<string>();
        }

        /// <summary>
        /// A group present on both sides counts as modified only when the two ToXml() strings
        /// differ, so any change that shows in that output counts. Groups set through
        /// HypothesisGroups were already filtered by Applicable, so a group that stops applying
        /// shows up here as removed.
        /// </summary>
        public static HypothesisDiff Diff(HypothesisConfiguration newConfig, HypothesisConfiguration oldConfig)
        {
            var diff = new HypothesisDiff();
            if (oldConfig == null)
            {
                // Groups may be null on this path, so both levels use null-conditionals and a
                // missing dictionary yields no inserted names.
                var keys = newConfig?.Groups?.Keys;
                if (keys != null)
                {
                    diff.InsertedGroups.AddRange(keys);
                }

                return diff;
            }

            if (newConfig == null)
            {
                var keys = oldConfig.Groups?.Keys;
                if (keys != null)
                {
                    diff.RemovededGroups.AddRange(keys);
                }

                return diff;
            }

            foreach (var kv in newConfig.Groups)
            {
                var name = kv.Key;
                var newGroup = kv.Value;
                if (!oldConfig.Groups.ContainsKey(name))
                {
                    diff.InsertedGroups.Add(name);
                    continue;
                }

                if (newGroup.ToXml() == oldConfig.Groups[name].ToXml())
                {
                    continue;
                }

                diff.ModifiedGroups.Add(name);
            }

            foreach (var kv in oldConfig.Groups)
            {
                var name = kv.Key;
                if (!newConfig.Groups.ContainsKey(name))
                {
                    diff.RemovededGroups.Add(name);
                }
            }

            return diff;
        }
    }
}
