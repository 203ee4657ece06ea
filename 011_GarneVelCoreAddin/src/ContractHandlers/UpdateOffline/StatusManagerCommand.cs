/*
 * Reports, as a JSON-wrapped boolean in the response payload, whether UpdateManager currently
 * flags the requesting client as updating.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    public class StatusManagerCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                var isUpdating = false;
                // A client id that can't be read and a client UpdateManager has no entry for both
                // report false rather than an error.
                if (clientId != null && UpdateManager.AnyUpdate.TryGetValue(clientId, out var updateStatus))
                {
                    isUpdating = updateStatus;
                }

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new ValueWrapper<bool>(isUpdating).ToJson()
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CheckStatusCommand, error: " + ex.Message);
                // The failure reply also carries false, so both replies hold a boolean payload
                // that callers can parse.
                return new Response
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed",
                    Payload = new ValueWrapper<bool>(false).ToJson()
                };
            }
        }
    }
}
