using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Messaging;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;
using SmartInteractAddin.PayloadTypes.Toast;
using Resource = SmartInteractAddin.Properties.Resource;

namespace DeviceSettingsHeartbeatAddin.Toast
{
    /// <summary>
    /// The discovery-page toast, offered once after the OOBE quiet period through the messaging addin. The per-user
    /// value DiscoveryToast (under the smart-interact ECM key) records that it was shown, then the button the user
    /// chose (the messaging addin's DeviceSettingsHeartbeatAddin_MessagingNotification event).
    /// </summary>
    public class DiscoveryPageToastAgent
    {
        internal const string MessageId = "DiscoveryPageToast";

        private const string CompanionPackage = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        private static readonly Lazy<DiscoveryPageToastAgent> _instance = new Lazy<DiscoveryPageToastAgent>(() => new DiscoveryPageToastAgent());

        public static DiscoveryPageToastAgent Instance => _instance.Value;

        public void PopupToast()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Helper.REGKEY_SMARTINTERACTADDIN_ADDIN_ECM))
                {
                    if (key.GetValue(Helper.regDiscoveryToastLabel) != null)
                    {
                        LogUtil.Logger.Info("DiscoveryPageToast: already shown");
                        return;
                    }

                    var resources = new Dictionary<string, string>
                    {
                        ["Title"] = Resource.DiscoveryPageToastTitle,
                        ["Description"] = Resource.DiscoveryPageToastDescription,
                        ["ExplorerMore"] = Resource.ExplorerMore,
                        ["Dismiss"] = Resource.Dismiss,
                    };
                    bool queued = MessagingHelper.QueueMessage(MessageId, resources, CompanionPackage);
                    LogUtil.Logger.Info($"DiscoveryPageToast: queued = {queued}");
                    if (queued)
                    {
                        key.SetValue(Helper.regDiscoveryToastLabel, "Shown");
                        key.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("DiscoveryPageToast: show failed: " + ex.Message);
            }
        }

        public void ReceiveNotifyMessageCallback(Event e)
        {
            var notification = Serialization<NotificationAction>.FromJson(e?.EventArgs);
            if (notification == null || !string.Equals(notification.NotificationID, MessageId, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            LogUtil.Logger.Info($"DiscoveryPageToast: user chose {notification.NotificationArguments}");
            using (var key = Registry.CurrentUser.CreateSubKey(Helper.REGKEY_SMARTINTERACTADDIN_ADDIN_ECM))
            {
                key.SetValue(Helper.regDiscoveryToastLabel, notification.NotificationArguments ?? string.Empty);
                key.Flush();
            }
        }
    }
}
