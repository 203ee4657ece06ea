/*
 * Returns a DravaVel notification when its agent says the check should run and yields a
 * notification with an Id. A fresh DravaVelAgent per call shares the provider's infoStack, and a
 * one-slot semaphore keeps calls on the same instance from overlapping.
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
    public class DravaVelProvider : INotificationProvider
    {
        /// <summary>
        /// One slot, held from WaitAsync until the finally block.
        /// </summary>
        private readonly SemaphoreSlim _dravaVelProviderSemaphore;
        private readonly InformationStack infoStack;

        /// <summary>
        /// Provider to check whether notification should be displayed for DravaVel or not
        /// </summary>
        public DravaVelProvider()
        {
            _dravaVelProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.DravaVel);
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
                await _dravaVelProviderSemaphore.WaitAsync();
                var agent = new DravaVelAgent(infoStack);
                if (agent.ShouldRun())
                {
                    var notification = agent.GetNotifications();
                    // A null notification or one without an Id is dropped, leaving the list empty.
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
                // Printing and release happen on every path, so a failing agent still yields an
                // empty list instead of an exception.
                infoStack.PrintLogs();
                _dravaVelProviderSemaphore.Release();
            }

            return notificationToDisplay;
        }
    }
}
