/*
 * Returns the sweepstakes notifications chosen by EvritraSweepstakesAgent when its ShouldRun check
 * passes; unlike the single-notification providers, the agent's list is returned as it is and may
 * hold several items. A one-slot semaphore serializes calls per instance, and infoStack collects
 * messages printed in finally.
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
    public class EvritraSweeptakesProvider : INotificationProvider
    {
        private readonly SemaphoreSlim _evritraSweeptakesProviderSemaphore;
        private readonly InformationStack infoStack;

        /// <summary>
        /// Provider to check whether notification should be displayed for Evritra Sweeptake or not
        /// </summary>
        public EvritraSweeptakesProvider()
        {
            _evritraSweeptakesProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.EvritraSweepstakes);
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
                await _evritraSweeptakesProviderSemaphore.WaitAsync();
                var agent = new EvritraSweepstakesAgent(infoStack);
                if (agent.ShouldRun())
                {
                    // The empty list made above is replaced by the agent's list, so no Id
                    // filtering is done here.
                    notificationToDisplay = agent.GetNotifications();
                }
            }
            catch (Exception ex)
            {
                // The caller then gets the empty list, since the assignment happens only after
                // GetNotifications returns.
                Logger.Log(Logger.Level.Error, ex.Message);
                infoStack.Append(ex.Message);
            }
            finally
            {
                infoStack.PrintLogs();
                _evritraSweeptakesProviderSemaphore.Release();
            }

            return notificationToDisplay;
        }
    }
}
