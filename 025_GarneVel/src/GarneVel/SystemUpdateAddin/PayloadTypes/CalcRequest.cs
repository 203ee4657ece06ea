using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    /// <summary>
    /// A request the addin sends to another contract through the service's RPC (the device filter's "calc", the
    /// notification center): the service's request envelope.
    /// </summary>
    public class CalcRequest : Request
    {
    }

    /// <summary>
    /// The "calc" payload: the JsonLogic rule {"var": name} that reads one value of the device filter's data.
    /// </summary>
    public class CalcOptions
    {
        public CalcOptions(string var)
        {
            Var = var;
        }

        [JsonProperty("var")]
        public string Var { get; }
    }

    /// <summary>
    /// The "calc" reply payload {"result": value}, read here for the hypothesis groups.
    /// </summary>
    public class CalcResponse
    {
        [JsonProperty("result")]
        public HypothesisGroups Result { get; set; }
    }

    /// <summary>
    /// The hypothesis groups this addin reads ("true"/"false" texts; missing: not set).
    /// </summary>
    public class HypothesisGroups
    {
        public string SupportSystemUpdate { get; set; }

        public string CancelUpdateDueToDND { get; set; }

        public string LE_CancelUpdateDueToDND { get; set; }

        public string Baiying_CancelUpdateDueToDND { get; set; }

        public string LDO_CancelUpdateDueToDND { get; set; }
    }
}
