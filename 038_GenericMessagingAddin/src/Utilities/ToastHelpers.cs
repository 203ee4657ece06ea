using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services.Common;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using Newtonsoft.Json;
using Windows.UI.Notifications;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>
    /// Adds to each action of a toast (its launch and button arguments) the notification id and the session id, so
    /// a click can be traced back to the message and its showing.
    /// </summary>
    public static class ToastTemplateDataHelper
    {
        public static void EnhanceTemplateArguments(Message message, string showLocation = null)
        {
            var xml = new XmlDocument();
            xml.LoadXml(message.TemplateData);
            foreach (var element in xml.SelectNodes("//*[@launch or @arguments]").Cast<XmlElement>())
            {
                var name = element.HasAttribute("launch") ? "launch" : "arguments";
                element.SetAttribute(name, Enhance(element.GetAttribute(name), message.Id.ToString(), message.SessionId, showLocation));
            }

            message.TemplateData = xml.OuterXml;
        }

        public static void EnhanceAddNotificationRequest(AddNotificationRequest request)
        {
            var actions = new[] { request.Actions?.Body }.Concat(request.Actions?.Buttons ?? new NotificationActionParam[0]).Where(a => a != null);
            foreach (var action in actions)
            {
                action.Param = Enhance(action.Param, request.Id, null, "NotificationCenter");
            }
        }

        private static string Enhance(string arguments, string notificationId, string sessionId, string showLocation)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return arguments;
            }

            var added = new List<string>();
            if (arguments.IndexOf("notificationid=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                added.Add("notificationid=" + notificationId);
            }

            if (!string.IsNullOrEmpty(sessionId) && arguments.IndexOf("telemetry_sessionid=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                added.Add("telemetry_sessionid=" + sessionId);
            }

            if (!string.IsNullOrEmpty(showLocation) && arguments.IndexOf("ShowLocation=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                added.Add("ShowLocation=" + showLocation);
            }

            if (added.Count == 0)
            {
                return arguments;
            }

            var separator = arguments.Contains("=") || arguments.Contains("?") ? "&" : (arguments.Contains(":") ? "?" : "&");
            return arguments + separator + string.Join("&", added);
        }
    }

    /// <summary>Reads a toast's activation arguments: a protocol URI with a query, or a bare query (background buttons).</summary>
    public static class ToastActionArgumentHelper
    {
        public static string PickQueryStringFromArguments(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return string.Empty;
            }

            var index = arguments.IndexOf('?');
            return index >= 0 ? arguments.Substring(index + 1) : arguments;
        }

        public static bool IsValidProtocolCommand(string arguments)
        {
            return Uri.TryCreate(arguments, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Scheme) && uri.Scheme != Uri.UriSchemeFile;
        }

        public static bool IsVantageProtocol(string arguments)
        {
            return Uri.TryCreate(arguments, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("evritra-vantage", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class NotificationSettingsHelper
    {
        public static NotificationSetting GetSystemNotificationSettings(string appUserModelId)
        {
            return ToastNotificationManager.CreateToastNotifier(appUserModelId).Setting;
        }
    }

    /// <summary>The addin's own messages: Messages\{id}.json beside the dll.</summary>
    public static class MessageAcquisitionHelper
    {
        private static string Folder => Path.Combine(AddinData.ShippedFolder, "Messages");

        public static Message GetMessageFromResource(Guid id)
        {
            var file = Path.Combine(Folder, id.ToString("D") + ".json");
            return File.Exists(file) ? Read(file) : null;
        }

        public static IEnumerable<Message> GetAllMessagesFromResource()
        {
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json").Select(Read).Where(m => m != null).ToList() : new List<Message>();
        }

        private static Message Read(string file)
        {
            var message = JsonConvert.DeserializeObject<Message>(File.ReadAllText(file));
            message.SourceType = SourceType.Local;
            return message;
        }
    }

    public static class FocusAndDNDStateHelper
    {
        public static void ReportFocusAndDNDStateMetrics()
        {
            var metric = new MetricEvent { EventName = "FocusAndDNDState", Data = new Newtonsoft.Json.Linq.JObject { ["QuietMode"] = QuietModeAwareMessageManager.GetInstance().IsQuietModeOn() } };
            EventLogger.GetInstance().Log(metric);
        }
    }
}
