using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Evaluates JsonLogic rules on this device through the service ("Utilities.DeviceFilter"/"calc"): the result as
    /// text, or null when the service can't tell. A hypothesis value is the rule {"var": "HypothesisGroups.&lt;key&gt;"}.
    /// </summary>
    public static class HypothesisHelper
    {
        public static string GetHypothesisValue(string key)
        {
            return GetHypothesisResult(new JObject { ["var"] = "HypothesisGroups." + key }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string GetHypothesisResult(string payload)
        {
            try
            {
                var request = new Request { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = payload };
                var response = Response.FromJson(new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson()));
                var result = JObject.Parse(response.Payload)["result"];
                return result == null || result.Type == JTokenType.Null ? null : result.ToString();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetHypothesisResult. ErrMsg: " + ex.Message);
                return null;
            }
        }
    }
}
