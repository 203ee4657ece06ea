using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class GetSelfSelectCommand
    {
        /// <summary>
        /// Method: Get.
        /// </summary>
        /// <param name="payload">Input string</param>
        /// <param name="reportProgress">Delegate used to return progress</param>
        /// <returns>Processed result with optional string</returns>
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            // Reading re-loads from the user's settings and also raises SelfSelectChanged.
            var agent = SelfSelectAgent.GetInstance();
            var response = new Response {ErrorCode = 0, ErrorDesc = "Succeed", Payload = agent.GetConfig()?.ToJson()};
            
            return response;
        }
    }
}
