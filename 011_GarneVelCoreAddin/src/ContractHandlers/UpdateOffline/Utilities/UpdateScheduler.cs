/*
 * Walks the clients listed in the "SupportedClients" cloud setting and starts a level-0 web app
 * update for each one that is present and due. A client is checked only when its own filter
 * evaluates as true. For each such client, `TriggerUpdate` reads the last launch and update times
 * from `TimeSettings` and calls `UpdateManager.PerformWebAppUpdate`. Errors are caught per client,
 * so one failing client does not stop the others.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class UpdateScheduler
    {
        public static void Trigger()
        {
            var configInfo = GetClientsCloudSettings();
            // Null means the setting is missing or its JSON could not be read, and then nothing is
            // triggered.
            if (configInfo == null) return;
            foreach (var clientInfo in configInfo)
            {
                // An exception for one client is logged and the loop goes on with the next client.
                try
                {
                    // Skip checking if the client is not installed.
                    if (FilterAble.EvaluateFilter(clientInfo.Filter.ToJson()))
                    {
                        // The lower-cased id is what `TimeSettings` keys and the update call
                        // receive.
                        TriggerUpdate(clientInfo.Id.ToLowerInvariant());
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("Exception while checking app installation. ErrMsg: " + e.Message);
                }

            }
        }

        /// <summary>
        /// Returns null when the setting is absent or its JSON cannot be deserialized. Only the
        /// second case is logged.
        /// </summary>
        public static ClientInfo[] GetClientsCloudSettings()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("SupportedClients", out var supportedClientsJson))
                {
                    return JsonConvert.DeserializeObject<ClientInfo[]>(supportedClientsJson);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Force update every 60 days
        /// </summary>
        /// <param name="clientId"></param>
        private static void TriggerUpdate(string clientId)
        {
            try
            {
                // Both reads return `DateTime.MinValue` when nothing is stored, which makes the
                // 60-day test true.
                var lastLaunchTime = TimeSettings.ReadLastLaunchTime(clientId);
                var lastUpdateTime = TimeSettings.ReadLastUpdateTime(clientId);
                var now = DateTime.Now;

                // update if launched within the last 7 days or not updated for 60 days
                if (now <= lastLaunchTime.AddDays(7) || now >= lastUpdateTime.AddDays(60))
                {
                    // force only level 0 update
                    UpdateManager.PerformWebAppUpdate(clientId, appGroup => appGroup.Level == 0);
                    LogUtil.Logger.Info("Update by Schedule task trigger.");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while TriggerScheduleCheck. ErrMsg: " + e.Message);
            }
        }
    }
}
