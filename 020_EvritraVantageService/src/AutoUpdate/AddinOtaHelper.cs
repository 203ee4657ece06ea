using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Addin;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.AutoUpdate
{
    /// <summary>
    /// Applies what an update pass changed in the addins: the addins still applicable here, and an addin whose new
    /// version the config agent has staged (its running hosts end once idle, no new host starts meanwhile, then the
    /// new manifest and its event subscriptions are taken).
    /// </summary>
    internal static class AddinOtaHelper
    {
        public static void UpdateApplicableAddins(HashSet<string> applicableAddins)
        {
            SubscriptionManager.SetApplicableAddins(applicableAddins);
        }

        public static void UpdateAddin(AddinManifest manifest, EventWaitHandle readyToInstall)
        {
            AddinHostManager.BlockNewInstances(manifest);
            try
            {
                foreach (var host in AddinHostManager.GetAllUserRunningHost(manifest).ToList())
                {
                    host.PendingAddinExit(readyToInstall);
                }

                SubscriptionManager.LoadAddin(manifest);
                EventAgent.GetAgent(manifest.Name).InitializeEventSubscription(false);
            }
            finally
            {
                AddinHostManager.UnblockAddin(manifest);
            }
        }
    }
}
