/*
 * Returns at most one privacy notification per call, taken from the first of five checks that
 * passes, in fixed order: calculate score, take control, breach account, tracking tool, password.
 * Each check pairs with one fixed Id string handed to PrivacyAgent.GetNotifications. A new agent
 * per call shares the provider's infoStack, printed in finally, and a one-slot semaphore
 * serializes calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;
using UsageReminder.Model;
using static Contracts.UsageReminderContract;

namespace UsageReminder.Services.Providers
{
    public class PrivacyProvider : INotificationProvider
    {
        private readonly SemaphoreSlim _privacyProviderSemaphore;
        private readonly InformationStack infoStack;

        public PrivacyProvider()
        {
            _privacyProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.Privacy);
        }

        /// <summary>
        /// Gets the Notifications in Asynchronous way
        /// </summary>
        /// <returns>IEnumerable of Notifications</returns>
        public async Task<IEnumerable<Notification>> GetNotificationsAsync()
        {
            var notificationToDisplay = new List<Notification>();

            try
            {
                // Logged before waiting on the semaphore, so it appears even while another call
                // holds the slot.
                Logger.Log(Logger.Level.Info, "Check privacy notification.");

                await _privacyProviderSemaphore.WaitAsync();
                var agent = new PrivacyAgent(infoStack);
                // Set once any check passes, which stops every later check even if the chosen
                // notification turns out null or without an Id; the list then stays empty.
                bool isRun = false;

                // No isRun test here, because nothing has run yet at this point.
                if (agent.ShouldCalculateScoreRun())
                {
                    isRun = true;
                    Logger.Log(Logger.Level.Info, "Show privacy calculate score message.");
                    var notification = agent.GetNotifications("D971231A-2525-45DB-8372-5A2AFFD024E3");
                    // The result is kept only if both it and its Id are non-null.
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }

                // Example: if the score check fails and this one passes, the breach-account,
                // tracking-tool and password checks are never called.
                if (!isRun && agent.ShouldTakeControlRun())
                {
                    isRun = true;
                    Logger.Log(Logger.Level.Info, "Show privacy taking control message.");
                    var notification = agent.GetNotifications("DF7DC35F-32E6-4CCD-8962-8DB854A76EF2");
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }

                if (!isRun && agent.ShouldBreachAccountRun())
                {
                    isRun = true;
                    Logger.Log(Logger.Level.Info, "Show privacy breach account message.");
                    var notification = agent.GetNotifications("863A8C52-30EB-4BEA-8B40-5DBCD354FDFA");
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }

                if (!isRun && agent.ShouldTrackingToolRun())
                {
                    isRun = true;
                    Logger.Log(Logger.Level.Info, "Show privacy tracking tool message.");
                    var notification = agent.GetNotifications("97501F0D-DE1C-4274-B518-E8D745C193C9");
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }

                // Last in the chain, so it is reached only when all four earlier checks fail.
                if (!isRun && agent.ShouldPasswordRun())
                {
                    isRun = true;
                    Logger.Log(Logger.Level.Info, "Show privacy password message.");
                    var notification = agent.GetNotifications("29E9679E-5147-46FD-9C45-A7A52ECCAC34");
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, ex.Message);
                infoStack.Append(ex.Message);
            }
            finally
            {
                // Runs after success or failure, flushing the messages and releasing the slot.
                infoStack.PrintLogs();
                _privacyProviderSemaphore.Release();
            }
            return notificationToDisplay;
        }
    }
}
