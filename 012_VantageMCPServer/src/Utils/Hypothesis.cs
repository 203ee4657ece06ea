/*
 * Fetches one hypothesis value from the device filter service over RPC.
 */
using System;
using System.Text.Json;
using Evritra.VantageService.Utilities.Contract;
using RpcClient = GarneVel.RpcClient;
using Newtonsoft.Json.Linq;


namespace VantageMCPServer.Utils
{
    class Hypothesis
    {

        public static string GetHypothesisValue(string key)
        {
            try
            {
                var client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                // The payload is a JSON logic var lookup: key X becomes
                // {'var':'HypothesisGroups.X'}.
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{" + $"'var':'HypothesisGroups.{key}'" + "}"
                };
                var response = Response.FromJson(client.MakeRequest(request.ToJson()));
                var payloadObj = JObject.Parse(response.Payload);

                // Returns the text of result. It returns null when result is absent or null, or
                // when any step throws.
                if (payloadObj.ContainsKey("result"))
                {
                    var value = payloadObj["result"];
                    if (value is not null)
                    {
                        return value.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Exception while GetHypothesisValue. ErrMsg: " + ex.Message);

                return null;
            }

            return null;
        }

    }
}
