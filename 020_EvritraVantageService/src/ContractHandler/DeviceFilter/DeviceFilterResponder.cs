using GarneVel.ConfigService.ConfigService;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Jsonlogic;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    /// <summary>
    /// Contract Utilities.DeviceFilter: "calc" evaluates the JsonLogic filter in the payload against this machine's
    /// filter data (firmware, processor, OS, locale, tags, the hypothesis groups drawn for it, the self-selected
    /// profile) and answers {"result": value}.
    /// </summary>
    internal static class DeviceFilterResponder
    {
        public static Response HandleContract(string command, string payload)
        {
            if (command != "calc")
            {
                return new Response
                {
                    ErrorCode = 404,
                    ErrorDesc = $"Utilities.DeviceFilter has no command {command}",
                    Type = ResponseType.Final
                };
            }

            var result = new LogicProcessor().Evaluate(JToken.Parse(payload), FilterDataSource.GetInstance());
            return new Response
            {
                Payload = new JObject { ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result) }.ToString(Newtonsoft.Json.Formatting.None),
                Type = ResponseType.Final
            };
        }
    }
}
