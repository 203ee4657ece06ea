/*
 * Returns a DravaVel sign-in notification only when DravaVelLoginAgent allows the check and gives
 * back a notification with a non-null Id. Each call makes a new agent sharing the provider's
 * infoStack, whose messages are printed once in finally; a one-slot semaphore serializes calls on
 * the same instance.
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
    /// <summary>
    /// Offers at most one sign-in reminder per call. It logs under the same Constants.DravaVel
    /// tag as DravaVelProvider.
    /// </summary>
    public class DravaVelLoginProvider : INotificationProvider
    {
        /// <summary>
        /// Separate from DravaVelProvider's semaphore, so the two providers do not block each
        /// other.
        /// </summary>
        private readonly SemaphoreSlim _dravaVelLoginProviderSemaphore;
        private readonly InformationStack infoStack;
        public DravaVelLoginProvider()
        {
            _dravaVelLoginProviderSemaphore = new SemaphoreSlim(1);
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
                await _dravaVelLoginProviderSemaphore.WaitAsync();
                var agent = new DravaVelLoginAgent(infoStack);
                if (agent.ShouldRun())
                {
                    // Logged only when ShouldRun passes, marking that a notification was
                    // requested.
                    Logger.Log(Logger.Level.Info, "DravaVel login GetNotification");
                    var notification = agent.GetNotifications();
                    // Null or Id-less results are dropped, so the list stays empty.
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
                // Also runs after an exception, so logs are flushed and the slot is released.
                infoStack.PrintLogs();
                _dravaVelLoginProviderSemaphore.Release();
            }

            return notificationToDisplay;
        }
    }
}
