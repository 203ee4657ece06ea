using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    /// <summary>
    /// Wraps the result under the JSON key "result".
    /// </summary>
    public class OperationResponse : Serialization<OperationResponse>
    {
        /// <summary>
        /// indicate the result of the operation
        /// </summary>
        [JsonProperty("result")] 
        public object Result { get; set; }
    }
}
