using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using GarneVel.ConfigService.ConfigService.Entity;

namespace GarneVel.ConfigService.ConfigService.Algorithm
{
    public static class SubscriptionExtensions
    {
        /// <summary>
        /// The addins among the subscribed components (none for a null subscription).
        /// </summary>
        public static AddinManifest[] GetAddins(this Dictionary<string, AbRollOutComponent> subscription)
        {
            return subscription?.Values.Where(c => !c.IsService).Cast<AddinManifest>().ToArray() ?? new AddinManifest[0];
        }

        /// <summary>
        /// The service among the subscribed components, or null.
        /// </summary>
        public static UpdateComponent GetService(this Dictionary<string, AbRollOutComponent> subscription)
        {
            return subscription?.Values.FirstOrDefault(c => c.IsService);
        }
    }
}
