/*
 * Queues a notification through the messaging helper after escaping ampersands in its resource
 * strings, and returns whether it was queued.
 */
namespace UsageReminder.Utilities
{
    using System.Collections.Generic;
    using global::UsageReminder.Model;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.Messaging;

    /// <summary>
    /// Send messaging toast
    /// </summary>
    internal class ToastMessageSender
    {
        /// <summary>
        /// Queue a notification message
        /// </summary>
        /// <param name="notification">Notification to queue</param>
        /// <returns>true if notification is queued successfully</returns>
        public static bool SendNotification(Notification notification)
        {
            bool res = false;

            // A null notification or an empty Id is only logged, and the method returns false.
            if (notification != null && !string.IsNullOrEmpty(notification.Id))
            {
                // hack for bad stringtable
                if (notification.Resources != null && notification.Resources.Count > 0)
                {
                    // Copies into a new dictionary with every "&" replaced by the XML entity
                    // "&amp;", so "A & B" becomes "A &amp; B"; null values stay null. The caller's
                    // notification is modified.
                    Dictionary<string, string> tmp = new Dictionary<string, string>();
                    foreach (var res1 in notification.Resources)
                    {
                        tmp[res1.Key] = res1.Value?.Replace("&", "&amp;");
                    }
                    notification.Resources = tmp;
                }

                // Resources may still be null or empty here; they are passed through unchanged.
                res = MessagingHelper.QueueMessage(notification.Id, notification.Resources, "YOUR_PACKAGE_FAMILY_NAME");

                if (res == true)
                {
                    Logger.Info("Message " + notification.Id + " queued by VantageMessagingAddin, and will be display later.");
                }
                else
                {
                    Logger.Error("Failed to queue message " + notification.Id);
                }
            }
            else
            {
                Logger.Error("SendNotification failed for invalid notification.");
            }

            return res;
        }
    }
}
