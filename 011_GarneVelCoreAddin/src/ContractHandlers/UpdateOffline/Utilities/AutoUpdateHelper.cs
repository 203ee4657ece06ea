/*
 * Runs a background loop that updates the clients set for auto update. Initialize starts the loop
 * thread, which waits on a shared event until the configured interval passes or Activate is
 * called. It then walks the cloud client settings and calls UpdateManager.PerformWebAppUpdate for
 * each client whose filter passes and that supports auto update.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Threading;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class AutoUpdateHelper
    {
        /// <summary>
        /// Shared by Activate and the loop. It starts unsignalled, so the first pass waits the full
        /// interval unless Activate is called.
        /// </summary>
        private static readonly AutoResetEvent UpdateEvent = new AutoResetEvent(false);

        public static void Initialize()
        {
            // A background thread doesn't keep the process alive; each call to Initialize starts
            // another loop on the same event.
            var updateThread = new Thread(UpdateThread)
            {
                Name = "UpdaterThread",
                IsBackground = true
            };
            updateThread.Start();
        }

        public static void Activate()
        {
            UpdateEvent.Set();
        }

        private static void UpdateThread()
        {
            while (true)
            {
                try
                {
                    // Returns early when Activate signals the event. The interval is read again on
                    // each pass, so a changed setting applies from the next wait.
                    UpdateEvent.WaitOne(TimeSpan.FromMinutes(GetUpdateIntervalMinutes()));
                    TryUpdateComponents();
                    // Drops any Activate call made during the pass, so it doesn't set off an
                    // immediate second run.
                    UpdateEvent.Reset();
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.Message);
                }
            }
        }

        private static void TryUpdateComponents()
        {
            var clients = UpdateScheduler.GetClientsCloudSettings();
            if (clients == null)
            {
                return;
            }

            foreach (var client in clients)
            {
                try
                {
                    if(!FilterAble.EvaluateFilter(client.Filter.ToJson()))continue;
                    if (client.SupportAutoUpdate)
                    {
                        LogUtil.Logger.Info($"{client.Id}: Update by AutoUpdateHelper.");
                        // Stores the trigger time for each client under a key built from its id,
                        // as local time with its UTC offset.
                        AddinSetting.LocalMachine.Write($"{client.Id}_TriggerAutoUpdate", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                        UpdateManager.PerformWebAppUpdate(client.Id.ToLowerInvariant());
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception while checking app installation. ErrMsg: " + ex.Message);
                }
            }
        }

        private static double GetUpdateIntervalMinutes()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("AutoUpdateIntervalMinutes", out var interval_in_minutes))
                {
                    return Double.Parse(interval_in_minutes);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
            // Used when the setting is absent or can't be parsed: 480 minutes, that is eight
            // hours.
            return 480.0D;
        }
    }
}
