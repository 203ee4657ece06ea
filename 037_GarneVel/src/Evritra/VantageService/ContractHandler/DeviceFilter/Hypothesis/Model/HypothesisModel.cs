/*
 * Serializable record holding a string-to-string Choiceses map, the last update time, an Etag and
 * the current configuration, all stored as strings.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    public class HypothesisModel : Serialization<HypothesisModel>
    {
        public Dictionary<string, string> Choiceses { get; set; }

        public string LastUpdateTime { get; set; }

        public string Etag { get; set; }

        public string CurrentConfiguration { get; set; }
    }
}
