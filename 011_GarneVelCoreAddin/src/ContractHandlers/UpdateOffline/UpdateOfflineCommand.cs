/*
 * Starts a web app update for the client named in a request. Handle reads the id through
 * GetLowerClientId and rejects ids that are missing from the cloud client settings. It then
 * records the launch time and passes the lowercased id to UpdateManager.PerformWebAppUpdate. The
 * folder and status handlers use GetLowerClientId too, so all three key their state by the same
 * lowercased id.
 */
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Linq;
using System.Reflection;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class UpdateOfflineCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = GetLowerClientId(req);
                // Rejected with code 498 when the request type has no ClientId property or its
                // value is null.
                if (clientId == null)
                {
                    return new Response
                    {
                        ErrorCode = 498,
                        ErrorDesc = "ClientId can not be null!"
                    };
                };

                if (!IsSupportedClientId(clientId))
                {
                    return new Response
                    {
                        ErrorCode = 498,
                        ErrorDesc = $"ClientId is not supported!"
                    };
                };
                // The launch time is recorded before the update runs, so it is stored even if the
                // update then throws.
                TimeSettings.UpdateLastLaunchTime(clientId, DateTime.Now);
                UpdateManager.PerformWebAppUpdate(clientId);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed"
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while PerformWebAppUpdate,exception:" + ex.Message + "!");
                // Unlike the validation failures, which return code 498, an exception reports its
                // own HResult and message.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }


        public static string GetLowerClientId(Request req)
        {
            try
            {
                // The property is looked up on the request's runtime type, so any request type
                // with a ClientId property works; an id of App-One comes back as app-one.
                var idProp = req.GetType().GetProperty("ClientId");
                if (idProp != null)
                {
                    return idProp.GetValue(req)?.ToString().ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetClientId,exception:" + ex.Message + "!");
            }
            return null;
        }
        private static bool IsSupportedClientId(string clientId)
        {
            try
            {
                var cloudSettings = UpdateScheduler.GetClientsCloudSettings();
                // Matches ignoring case; null settings, null ids or an exception all count as
                // unsupported.
                return cloudSettings?.Any(clientInfo => clientInfo?.Id != null && clientInfo.Id.Equals(clientId, StringComparison.OrdinalIgnoreCase)) == true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while validating clientId,exception:" + ex.Message + "!");
                return false;
            }
        }
    }

}
