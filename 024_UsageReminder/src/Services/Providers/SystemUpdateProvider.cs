/*
 * Returns a system update notification when SystemUpdateAgent's ShouldRun check passes and it
 * yields a notification with a non-null Id. A new agent per call shares the provider's infoStack,
 * whose messages print in finally, and a one-slot semaphore keeps calls on one instance from
 * overlapping.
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
    public class SystemUpdateProvider : INotificationProvider
    {
        private readonly SemaphoreSlim _systemUpdateProviderSemaphore;
        private readonly InformationStack infoStack;

        public SystemUpdateProvider()
        {
            _systemUpdateProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.SystemUpdate);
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
                await _systemUpdateProviderSemaphore.WaitAsync();
                var agent = new SystemUpdateAgent(infoStack);
                if (agent.ShouldRun())
                {
                    // Written only after ShouldRun passes.
                    Logger.Log(Logger.Level.Info, "System Update GetNotification");
                    var notification = agent.GetNotifications();
                    // Null or Id-less results leave the list empty.
                    if (notification != null && notification.Id != null)
                    {
                        notificationToDisplay.Add(notification);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and appended, and the caller gets the empty list instead of
                // an exception.
                Logger.Log(Logger.Level.Error, ex.Message);
                infoStack.Append(ex.Message);
            }
            finally
            {
                // Always runs, so the slot is freed even after an exception.
                infoStack.PrintLogs();
                _systemUpdateProviderSemaphore.Release();
            }
            return notificationToDisplay;
        }
    }
}
