using System.Collections.Generic;
using Evritra.VantageService.Utilities.Messaging;
using RenveVel.Utilities;

namespace RenveVel.Services
{
    public interface INotificationAgent
    {
        bool PopupPromoteToEnable2Notification(string ssid);
        bool PopupNotification(string notificationId, string ssid);
    }

    /// <summary>
    /// Shows the addin's toasts through the messaging addin (SystemManagement.Messaging), the network named in them.
    /// </summary>
    public class NotificationAgent : INotificationAgent
    {
        public bool PopupPromoteToEnable2Notification(string ssid) => PopupNotification(PluginConstants.Get.NotificationIDPromoteToEnable2, ssid);

        public bool PopupNotification(string notificationId, string ssid)
        {
            var shown = MessagingHelper.QueueMessage(notificationId, new Dictionary<string, string> { ["network"] = ssid ?? string.Empty, ["plugin"] = PluginConstants.Get.PluginName }, PluginConstants.Get.AssociatedApp);
            LogUtil.Logger.Info($"toast {notificationId} for [{ssid}]: {(shown ? "queued" : "not taken")}");
            return shown;
        }
    }
}
