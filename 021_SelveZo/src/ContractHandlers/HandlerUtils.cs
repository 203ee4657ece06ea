using Evritra.VantageService.Utilities.Contract;

namespace SelveZo.ContractHandlers
{
    public static class HandlerUtils
    {
        /// <summary>
        /// A successful reply carrying the payload as it is.
        /// </summary>
        public static Response MakeCommonReponse(string payload)
        {
            return new Response { ErrorCode = 0, ErrorDesc = "Success", Payload = payload };
        }
    }
}
