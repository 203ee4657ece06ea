/*
 * Keeps per-user one-time flags as registry values under the current user's Settings key, and
 * sends the in-app and toast notification requests over RPC. Each Need check returns true only
 * while its value is missing. The matching Set call writes the current local time once, so after a
 * set, later checks return false. The three flags are NotificationDate, ToastNotificationDate and
 * ToastScheduledDate. The two Send methods wrap a notification ID from NotificationIdList in a
 * request envelope and return the raw response string.
 */
using GarneVel;
using GarneVel.CMS;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace CalmeZo.Utility
{
    public class ToastHelper
    {
        /// <summary>
        /// These strings are also the dictionary keys below. The dictionary takes their values when
        /// the type is initialized, so reassigning a field later does not change the keys.
        /// </summary>
        public static string notify_type_inapp = "inapp";

        public static string notify_type_toast = "toast";

        /// <summary>
        /// Maps each notification type to the ID sent in MessageQueueRequest.Id. The Send methods
        /// index it directly, so a missing key would throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, string> NotificationIdList = new Dictionary<string, string>
        {
            { notify_type_inapp, "73E32AA4673F412D8D6F16E37BCE4109" },
            { notify_type_toast , "684A26B459464D6DA928097AA25A5C7A" }
        };

        public static bool NeedSendMessageCenterNotification()
        {
            try
            {
                // The ?. chain makes a missing Settings key and a missing value both read as null,
                // so either case means the flag is unset and true is returned.
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("NotificationDate") == null)
                {
                    LogUtil.Logger.Info("NotificationDate registry key not exist, need to send Message Center notification.");
                    return true;
                }
                LogUtil.Logger.Info("NotificationDate registry key already exists, no need to send Message Center notification.");
            }
            catch (Exception)
            {
                // A registry read failure is logged and falls through to false, so on error the
                // notification counts as already sent.
                LogUtil.Logger.Error("Get NotificationDate registry key failed.");
            }
            return false;
        }

        public static void SetMessageCenterNotificationFlag()
        {
            try
            {
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("NotificationDate") == null)
                {
                    // CreateSubKey opens the key, or creates it if absent, with write access. The
                    // value is written only when absent, so the first local timestamp in
                    // yyyy-MM-dd HH:mm:ss form is kept.
                    Registry.CurrentUser.CreateSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.SetValue("NotificationDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    LogUtil.Logger.Info("Create NotificationDate registry key succeed.");
                }
                else
                {
                    LogUtil.Logger.Info("NotificationDate registry key already exists, no need to create again.");
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Create NotificationDate registry key failed.");
            }
        }

        public static bool NeedSendToastNotification()
        {
            try
            {
                // Same check as NeedSendMessageCenterNotification, against the
                // ToastNotificationDate value.
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("ToastNotificationDate") == null)
                {
                    LogUtil.Logger.Info("ToastNotification registry key not exist, need to send toast notification.");
                    return true;
                }
                LogUtil.Logger.Info("ToastNotification registry key already exists, no need to send toast notification.");
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Get ToastNotification registry key failed.");
            }
            return false;
        }

        public static void SetToastNotificationFlag()
        {
            try
            {
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("ToastNotificationDate") == null)
                {
                    Registry.CurrentUser.CreateSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.SetValue("ToastNotificationDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    LogUtil.Logger.Info("Create ToastNotification registry key succeed.");
                }
                else
                {
                    LogUtil.Logger.Info("ToastNotification registry key already exists, no need to create again.");
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Create ToastNotification registry key failed.");
            }
        }

        /// <summary>
        /// Get the registry to see if need to set the toast schedule
        /// if not exit return true, else retuen false
        /// </summary>
        /// <returns></returns>
        public static bool NeedSetToastSchedule()
        {
            try
            {
                // ScheduleHelper.AddScheduleTask calls this. A read error returns false, which
                // skips registration unless recreate is set.
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("ToastScheduledDate") == null)
                {
                    LogUtil.Logger.Info("ToastSchedule registry key not exist, need to send Message Center notification.");
                    return true;
                }
                LogUtil.Logger.Info("ToastSchedule registry key already exists, no need to send Message Center notification.");
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Get ToastSchedule registry key failed.");
            }
            return false;
        }

        /// <summary>
        /// to set the flag that schedule task was created
        /// </summary>
        public static void SetToastScheduleFlag()
        {
            try
            {
                if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.GetValue("ToastScheduledDate") == null)
                {
                    // ScheduleHelper calls this after RegisterEvent returns, and any earlier value
                    // is left unchanged.
                    Registry.CurrentUser.CreateSubKey("Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings")?.SetValue("ToastScheduledDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    LogUtil.Logger.Info("Create ToastSchedule registry key succeed.");
                }
                else
                {
                    LogUtil.Logger.Info("ToastSchedule registry key already exists, no need to create again.");
                }
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Create ToastSchedule registry key failed.");
            }
        }

        public static string SendMessageCenterNotification()
        {
            LogUtil.Logger.Info("Prepare to send MessageCenter notification for Machine Fix User Addin. ");
            var Id = NotificationIdList[notify_type_inapp];
            // The message-center variant wraps the MessageQueueRequest in an
            // AddCMSNotificationRequest with Version "2" and sends it to the NotificationCenter
            // contract.
            var addCMSNotificationRequest = new AddCMSNotificationRequest
            {
                Version = "2",
                Data = new MessageQueueRequest
                {
                    Id = Id,
                    AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                }
            };
            var rawRequest = new Request
            {
                Contract = "NotificationCenter",
                Command = "Add-CMSNotification",
                Payload = addCMSNotificationRequest.ToJson()
            };
            var rawRequestJson = rawRequest.ToJson();
            LogUtil.Logger.Info("Make RPC request to NotificationCenter to add CMS notification.");
            // There is no try here, so an exception while building or sending the request reaches
            // the caller, unlike in the flag methods.
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            var response = rpcClient.MakeRequest(rawRequestJson, null, null);
            LogUtil.Logger.Info("Receive response from NotificationCenter for adding CMS notification.");
            // The response string is returned as received, without being parsed or checked.
            return response;
        }

        public static string SendToastNotification()
        {
            LogUtil.Logger.Info("Prepare to send Toast notification for Machine Fix User Addin");
            var Id = NotificationIdList[notify_type_toast];
            // The toast variant sends the MessageQueueRequest itself as the payload to the
            // Queue-Message command, without the versioned wrapper.
            var addToastNotificationRequest = new MessageQueueRequest
            {
                Id = Id,
                AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
            };
            var rawRequest = new Request
            {
                Contract = "SystemManagement.Messaging",
                Command = "Queue-Message",
                Payload = ((Serialization<MessageQueueRequest>)addToastNotificationRequest).ToJson()
            };
            var rawRequestJson = rawRequest.ToJson();
            LogUtil.Logger.Info("Make RPC request to NotificationCenter to add CMS notification.");
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            var response = rpcClient.MakeRequest(rawRequestJson, null, null);
            LogUtil.Logger.Info("Receive response from NotificationCenter for adding CMS notification.");
            return response;
        }
    }
}
