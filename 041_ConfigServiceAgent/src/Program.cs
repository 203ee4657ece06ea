/*
 * Runs as a helper process that performs one action and streams its results to a parent over an
 * interactive pipe. The first argument selects /init or /update, and the second is the pipe
 * handle. Each action sends cloud config first and FIN near the end. Any exception is logged in
 * Main, which ends the run without a FIN. Both actions load the known blocked-addin ranges before
 * any addin is checked.
 */
using GarneVel.ConfigService.ConfigService;
using GarneVel.ConfigService.InteractivePipe;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using System;

namespace ConfigServiceAgent
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than two arguments the process exits before logging is set up.
            if (args.Length < 2)
            {
                return;
            }

            Logger.Setup("ConfigServiceAgent");
            Logger.Trace("Action: " + args[0] + ", ClientHandle: " + args[1]);

            try
            {
                using (InteractivePipeClient pipeClient = new InteractivePipeClient(args[1]))
                {
                    // Any other action opens and disposes the pipe without writing any messages.
                    switch (args[0])
                    {
                        case "/init":
                            Initialize(pipeClient);
                            break;
                        case "/update":
                            Update(pipeClient);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        private static void Initialize(InteractivePipeClient pipeClient)
        {
            Logger.Trace("Initializing AddinList & Service cloud config");

            var shouldBypassCv = CvHelper.ShouldBypassCv();
            // The bypass decision is computed once and stored; AddinInitializer queries it again
            // to decide whether to add subscription addins.
            CvHelper.SetBypassCv(shouldBypassCv);
            using (var configService = new VantageConfigService())
            {
                BlockedAddinsManager.SetKnownBlockedAddins(configService.GetVantageServiceCloudConfig().HostRemap);
                
                var cloudConfigMessage = new PipeMessage()
                {
                    CloudConfig = configService.GetVantageServiceCloudConfig()
                };
                pipeClient.WriteMessage(cloudConfigMessage);

                var addinInitializer = new AddinInitializer(configService.GetApplicableAddins());

                // Messages go out in this order: cloud config, one per addin that passed
                // validation, then FIN.
                addinInitializer.ValidateAllAddins((string addin) =>
                {
                    var addinMessage = new PipeMessage()
                    {
                        Addin = addin
                    };

                    pipeClient.WriteMessage(addinMessage);
                });

                var finMessage = new PipeMessage()
                {
                    Fin = "FIN"
                };
                pipeClient.WriteMessage(finMessage);

                Logger.Trace("Initialization complete.");
            }
        }

        private static void Update(InteractivePipeClient pipeClient)
        {
            Logger.Trace("Executing update process");

            using (var configService = new VantageConfigService())
            {
                // The refreshed result picks the agent below: true uses the online agent and false
                // the offline agent, whose constructor throws when the offline folder is missing.
                var refreshed = configService.UpdateToLatestOnlineConfig();

                configService.RefreshFeatureTags(false);

                // Ranges are reloaded from the config after the online refresh, so blocked-addin
                // checks made during updates use them.
                BlockedAddinsManager.SetKnownBlockedAddins(configService.GetVantageServiceCloudConfig().HostRemap);

                // notify CloudConfig Updated
                var cloudConfigMessage = new PipeMessage()
                {
                    CloudConfig = configService.GetVantageServiceCloudConfig()
                };
                pipeClient.WriteMessage(cloudConfigMessage);

                Logger.Trace("CloudConfig Updated.");

                var subscription = configService.GetOtaSubscription();
                var secondaryServerUrl = configService.GetSecondaryServerUrl();
                var updateAgent = refreshed ? new OTA.OnlineUpdateAgent(subscription, secondaryServerUrl) : (OTA.OnlineUpdateAgent)new OTA.OfflineUpdateAgent(subscription, secondaryServerUrl);

                // Addin results are sent as each one arrives, before any service update is tried.
                updateAgent.UpdateAddins((addin) =>
                {
                    pipeClient.WriteMessage(new PipeMessage() { Addin = addin });
                });

                updateAgent.UpdateService((service) =>
                {
                    pipeClient.WriteMessage(new PipeMessage() { ServiceUpdate = service });
                });

                updateAgent.ReportFinalUpdateStatus();

                var addinsMessage = new PipeMessage()
                {
                    ApplicableAddins = updateAgent.ApplicableAddins
                };
                pipeClient.WriteMessage(addinsMessage);

                var finMessage = new PipeMessage()
                {
                    Fin = "FIN"
                };
                pipeClient.WriteMessage(finMessage);

                // CleanUp runs after FIN has been sent; for the offline agent it deletes the whole
                // offline folder, archives included.
                updateAgent.CleanUp();

                Logger.Trace("Update process complete.");
            }
        }
    }
}
