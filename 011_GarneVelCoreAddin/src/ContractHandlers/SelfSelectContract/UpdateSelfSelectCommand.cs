/*
 * Contract handler that turns a JSON payload into a SelfSelectConfig and hands it to the shared
 * SelfSelectAgent for merging and saving. It returns the boolean outcome wrapped as an
 * OperationResponse.
 */
using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class UpdateSelfSelectCommand
    {
        /// <summary>
        /// Method: Update.
        /// </summary>
        /// <param name="payload">Input string</param>
        /// <param name="reportProgress">Delegate used to return progress</param>
        /// <returns>Processed result with optional string</returns>
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            var agent = SelfSelectAgent.GetInstance();
            // ErrorCode stays 0 even when UpdateConfig returns false, so callers must check the
            // payload's result field.
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new OperationResponse() { Result = agent.UpdateConfig(Serialization<SelfSelectConfig>.FromJson(payload)) }.ToJson()
            };
            
            return response;
        }
    }
}
