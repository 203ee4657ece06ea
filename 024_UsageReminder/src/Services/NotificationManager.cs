/*
 * Collects notifications from a fixed set of providers and shows each one as a toast, unless
 * machine policy values are present. GetNotificationsToDisplayAsync first asks ShouldRun, which
 * looks at the AD registry container. It then awaits each provider in the order they were added
 * and appends every non-empty result to one shared list. GenerateToastMessage sends the toasts in
 * that list one second apart. A provider or toast that throws is logged and skipped, so the rest
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.LogUtil;
using UsageReminder.Model;
using UsageReminder.Services.Providers;
using UsageReminder.Utilities;

namespace UsageReminder.Services

{
    public class NotificationManager

    {
        /// <summary>
        /// Filled by GetNotificationsToDisplayAsync and read by GenerateToastMessage. Nothing here
        /// clears it, so a later call on the same instance adds to what is already there.
        /// </summary>
        private List<Notification> lstNotifications = new List<Notification>();
        private List<INotificationProvider> lstProviders = new List<INotificationProvider>();
        private List<INotificationProvider> Providers { get { return lstProviders; } }

        public NotificationManager()
        {
            // Providers are queried in registration order, and that is also the order in which
            // their toasts appear.
            lstProviders.Add(new InactiveUserProvider());
            lstProviders.Add(new WarrantyProvider());
            lstProviders.Add(new CompendiumArticleNotificationProvider());
            lstProviders.Add(new AlexaProvider());
            lstProviders.Add(new DravaVelLoginProvider());
            lstProviders.Add(new SystemUpdateProvider());
            Logger.Log(Logger.Level.Debug, "add privacy provider");
            lstProviders.Add(new PrivacyProvider());
        }

        public async Task GetNotificationsToDisplayAsync()
        {
            if (ShouldRun())
            {
                foreach (var provider in Providers)
                {
                    try
                    {
                        // Each provider is awaited before the next starts, so they run one after
                        // another, not in parallel.
                        var notifications = await provider.GetNotificationsAsync();
                        if ((notifications != null) && (notifications.Any()))
                        {
                            lstNotifications.AddRange(notifications);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(Logger.Level.Error, "Recommended Notifications : An error occured adding toast message to list: " + e.Message + ", provider: " + provider.ToString());
                    }
                }
                // The returned task is not awaited, so this method's task can complete while
                // toasts are still being sent.
                GenerateToastMessage();
            }
        }

        private async Task GenerateToastMessage()
        {
            if (lstNotifications.Any())
            {
                foreach (var notification in lstNotifications)
                {
                    try
                    {
                        if (notification != null)
                        {
                            ToastMessageSender.SendNotification(notification);
                        }
                        // The one-second pause follows every entry that doesn't throw, null ones
                        // included, so n such entries take about n seconds.
                        await Task.Delay(1000);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(Logger.Level.Error, "Recommended Notifications : An error occured while rendering the toast message: " + e.Message + ", notification id: " + notification.Id);
                    }
                }
            }
            else
            {
                Logger.Log(Logger.Level.Debug, "Recommended Notifications : There are no Toast Messages");
            }
        }

        /// <summary>
        /// Returns true when no AD registry container exists, or when it exists but holds no
        /// values. Any value at all means policies are set, and nothing is shown.
        /// </summary>
        public bool ShouldRun()
        {
            bool shouldRun = false;
            RegistryAgent registryAgent = new RegistryAgent();
            var container = registryAgent.GetADRegistry();
            if (container != null)
            {
                var values = container.GetValues();
                if (values == null)
                {
                    shouldRun = true;
                }
                else if ((values != null) && (values.Count() == 0))
                {
                    shouldRun = true;
                }
                else
                {
                    Logger.Log(Logger.Level.Debug, "Notification Manager : Policies are set for this machine");
                }
            }
            else
            {
                shouldRun = true;
            }
            return shouldRun;
        }
    }
}
