/*
 * Returns a warranty notification when the machine supports warranty checks, no extended warranty
 * is recorded and the expiration date falls inside the agent's reminder window. The
 * extended-warranty flag is read once, then again after fetching the expiration date, and either
 * reading being set ends the call with a log message. When a notification is added, its display
 * count is increased right away. A one-slot semaphore serializes calls, and a new agent per call
 * shares the provider's infoStack.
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
    public class WarrantyProvider : INotificationProvider
    {
        private readonly SemaphoreSlim _warrantyProviderSemaphore;
        private readonly InformationStack infoStack;

        /// <summary>
        /// Provider to check whether notification should be displayed for Warranty or not
        /// </summary>
        public WarrantyProvider()
        {
            _warrantyProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.WarrantyNotification);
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
                await _warrantyProviderSemaphore.WaitAsync();
                var warrantyAgent = new WarrantyAgent(infoStack);
                // ShouldRun is evaluated first; WarrantyCheckSupported is called only when it
                // passes.
                if (warrantyAgent.ShouldRun() && warrantyAgent.WarrantyCheckSupported())
                {
                    DateTime? warrantyExpirationDate;

                    bool isExtendedWarrantySet = warrantyAgent.IsExtendedWarrantySet();

                    // An extended warranty found here skips the expiration fetch entirely.
                    if (!isExtendedWarrantySet)
                    {
                        warrantyExpirationDate = await warrantyAgent.GetWarrantyExpirationDateAsync(true);
                        // Read again after the fetch; the branches below use only this second
                        // reading.
                        isExtendedWarrantySet = warrantyAgent.IsExtendedWarrantySet();

                        // Branch order: a date with no extension goes to the window check, a set
                        // extension gives the re-check message, and otherwise the date was null.
                        if (warrantyExpirationDate.HasValue && !isExtendedWarrantySet)
                        {
                            DateTime warrantyTime;
                            // The nullable date is turned into a string and parsed back into a
                            // plain DateTime; if parsing fails, warrantyTime stays
                            // DateTime.MinValue and that value is passed on.
                            DateTime.TryParse(warrantyExpirationDate.ToString(), out warrantyTime);
                            if (warrantyAgent.DoesWarrantyExpiresSoon(warrantyTime))
                            {
                                var notification = warrantyAgent.GetNotification();
                                notificationToDisplay.Add(notification);
                                // Counted as soon as the notification is added, before it is
                                // returned.
                                warrantyAgent.IncrementDisplayCount();
                            }
                            else
                            {
                                Logger.Log(Logger.Level.Info, "Warranty Notification: The number of days Warranty Expires doesn't fall between the limits");
                                infoStack.Append("The number of days Warranty Expires doesn't fall between the limits");
                            }
                        }
                        else if (isExtendedWarrantySet)
                        {
                            Logger.Log(Logger.Level.Info, "Warranty Notification: Re-Checking: Warranty is already extended");
                            infoStack.Append("Re-Checking: Warranty is already extended");
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Info, "Warranty Notification: WarrantyExpiration Date is null");
                            infoStack.Append("WarrantyExpiration Date is null");
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Info, "Warranty Notification: Warranty is already extended");
                        infoStack.Append("Warranty is already extended");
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
                // Runs on every path so messages print and the slot is released.
                infoStack.PrintLogs();
                _warrantyProviderSemaphore.Release();
            }

            return notificationToDisplay;
        }
    }
}
