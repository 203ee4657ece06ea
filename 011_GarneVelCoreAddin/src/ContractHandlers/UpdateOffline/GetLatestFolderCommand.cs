/*
 * Clears the requesting client's pending-update flag in UpdateManager.AnyUpdate, which is the flag
 * StatusManagerCommand reports. It then returns the path of the folder under
 * UpdateManager.AppsLocation named by the lowercased client id, if that directory exists.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    using System;
    using System.IO;

    internal class GetLatestFolderCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                // The flag is cleared before the folder check, so it is reset even when no folder
                // is found.
                UpdateManager.AnyUpdate[clientId] = false;
                string result = null;
                var clientFolder = Path.Combine(UpdateManager.AppsLocation, clientId);
                if (!String.IsNullOrEmpty(clientId) && Directory.Exists(clientFolder))
                {
                    result = clientFolder;
                }

                // A missing folder is not an error: the reply still succeeds, with a null Payload.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to GetLatestValidatedFolder, error: " + ex.Message);
                return new Response
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed"
                };
            }
        }
    }
}
