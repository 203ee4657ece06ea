/*
 * Groups per-feature settings, each with an integer id, an integer enable flag and a read-only
 * ability.
 */
using System.Collections.Generic;

namespace QUAVAREN.WMD.Models
{
    public class FeaturesConfigs
    {
        public List<FeatureSetting> Configs { get; set; }
    }

    public class FeatureSetting
    {
        public int FeatureId { get; set; }
        public int IsEnable { get; set; }
        public int Ability { get; }

        public FeatureSetting() { }
        /// <summary>
        /// Only this internal constructor sets Ability; the public constructor leaves it 0.
        /// </summary>
        internal FeatureSetting(int ablility) {
            this.Ability = ablility;
        }
    }
}
