/*
 * Cached rollout decision for one component version: the percentage last evaluated and whether
 * this device was picked.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public class UpdateCandidate : Serialization<UpdateCandidate>
    {
        public string Version { get; set; }

        public string Filter { get; set; }

        public float? Percent { get; set; }

        public bool Picked { get; set; }
    }
}
