using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Addin;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericMessagingAddin.Tests
{
    /// <summary>
    /// Drives SystemManagement.Messaging and NotificationCenter through HandleRequest on the addin the host finds in
    /// GenericMessagingAddin.dll. Its data, the toasts shown and the apps installed are folders of the test run; its
    /// CMS is the config server stand-in serving 038's cms folder at the address its settings name.
    /// </summary>
    public class MessagingAddinTests
    {
        private const string Companion = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "gma-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Toasts = Path.Combine(Root, "toasts");
        private static readonly IAddin Addin;

        static MessagingAddinTests()
        {
            Environment.SetEnvironmentVariable("ProgramData", Root);
            Environment.SetEnvironmentVariable("TOAST_FOLDER", Toasts);
            // The companion app is installed.
            Environment.SetEnvironmentVariable("WINRT_DEVICE_STATE", Path.Combine(Root, "winrt-device-state.json"));
            Environment.SetEnvironmentVariable("LAUNCH_LOG", Path.Combine(Root, "launched.txt"));
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "winrt-device-state.json"), "{\"packages\":[{\"familyName\":\"" + Companion + "\",\"version\":\"1.0.0.0\"}]}");
            new ConfigServer.ConfigServer("http://127.0.0.1:8735/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cms")).Start();
            Addin = GarneVel.AddinHost.AddinHost.LoadAddin("GenericMessagingAddin", typeof(Entry.AddinEntry).Assembly.Location);
            // The first run starts the companion app's quiet period; these tests show toasts after it.
            Send("SystemManagement.Messaging", "SetOobeQuietPeriodToastLimitState", "{\"AppId\":\"" + Companion + "\",\"Enabled\":false}");
        }

        private static Response Send(string contract, string command, string payload)
        {
            return Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);
        }

        private static JToken Json(Response response) => JToken.Parse(response.Payload);

        /// <summary>The toast shown with the text; answered, if asked, as one left unseen, so the addin's queue goes on.</summary>
        private static string WaitForToast(string text, bool answer = false)
        {
            for (var i = 0; i < 100; i++)
            {
                var file = Directory.Exists(Toasts) ? Directory.GetFiles(Toasts, "*.xml").FirstOrDefault(f => ToastReader.ReadToast(f)?.Contains(text) == true) : null;
                if (file != null)
                {
                    if (answer)
                    {
                        File.WriteAllText(Path.ChangeExtension(file, ".dismissed"), "TimedOut");
                    }

                    return file;
                }

                Thread.Sleep(100);
            }

            return null;
        }

        [Fact]
        public void NotificationAddedIsListedReadAndDeleted()
        {
            var id = Guid.NewGuid().ToString();
            Assert.Equal(0, Send("NotificationCenter", "Add-Notification", new JObject { ["Id"] = id, ["Title"] = "Updates", ["Content"] = "New drivers" }.ToString()).ErrorCode);
            var listed = Json(Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"Unread\"}"));
            Assert.Equal("Updates", (string)listed.Single(n => (string)n["Id"] == id)["Title"]);

            Send("NotificationCenter", "Read-Notification", "{\"MessageIds\":[\"" + id + "\"]}");
            Assert.DoesNotContain(Json(Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"Unread\"}")), n => (string)n["Id"] == id);

            Assert.Equal(0, Send("NotificationCenter", "Delete-Notification", "{\"version\":\"2\",\"MessageIds\":[\"" + id + "\"]}").ErrorCode);
            Assert.DoesNotContain(Json(Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"All\"}")), n => (string)n["Id"] == id);
            Assert.Equal(-1, Send("NotificationCenter", "Delete-Notification", "{\"version\":\"3\",\"RequestItems\":[{\"Id\":\"" + id + "\"}]}").ErrorCode);
            Assert.Equal("Unrecognized version number", Send("NotificationCenter", "Get-Notifications", "{\"version\":\"3\",\"data\":{\"Type\":\"Count\",\"Category\":\"All\"}}").Payload);
        }

        [Fact]
        public void StateSetIsTheStateRead()
        {
            Assert.Equal("False", Send("NotificationCenter", "Set-State", "false").Payload);
            Assert.Equal("False", Send("NotificationCenter", "Get-State", "").Payload);
            Assert.Equal("True", Send("NotificationCenter", "Set-State", "{\"version\":\"2\",\"Enable\":true}").Payload);
            Assert.Equal("True", Send("NotificationCenter", "Get-State", "{\"version\":\"2\"}").Payload);
        }

        [Fact]
        public void PreferenceSetIsThePreferenceRead()
        {
            Send("SystemManagement.Messaging", "Set-MessagingPreference", "{\"AppId\":\"app.one\",\"Preferences\":[{\"Category\":\"Marketing\",\"Enabled\":false}]}");
            var preferences = Json(Send("SystemManagement.Messaging", "Get-MessagingPreference", "{\"AppId\":\"app.one\"}"))["Preferences"];
            Assert.False((bool)preferences.Single(p => (string)p["Category"] == "Marketing")["Enabled"]);
            Assert.True((bool)preferences.Single(p => (string)p["Category"] == "Reminder")["Enabled"]);
        }

        [Fact]
        public void QuietPeriodLimitIsKeptForSupportedAppsOnly()
        {
            var state = Json(Send("SystemManagement.Messaging", "GetOobeQuietPeriodToastLimitState", "{\"AppId\":\"" + Companion + "\"}"));
            Assert.True((bool)state["IsSupported"]);
            Assert.False((bool)state["Enabled"]);
            Assert.Equal(-1, Send("SystemManagement.Messaging", "SetOobeQuietPeriodToastLimitState", "{\"AppId\":\"other.app\",\"Enabled\":true}").ErrorCode);
            Assert.False((bool)Json(Send("SystemManagement.Messaging", "GetOobeQuietPeriodToastLimitState", "{\"AppId\":\"other.app\"}"))["IsSupported"]);
        }

        [Fact]
        public void PopupFromAnUnsignedCallerIsRefused()
        {
            var response = Send("SystemManagement.Messaging", "Popup-Message", "{\"Id\":\"8EC18B123227410E914E5AE30DA93835\",\"TemplateData\":\"<toast/>\"}");
            Assert.Equal("caller exe must be signed by Evritra", response.Payload);
        }

        [Fact]
        public void TriggeredCmsMessageIsShownAndDismissed()
        {
            var response = Send("SystemManagement.Messaging", "Trigger-Message",
                "{\"id\":\"c2608931-a756-49ba-b8e0-85406fa76b43\",\"associatedApp\":\"" + Companion + "\",\"resources\":[{\"key\":\"%_WIFI_NAME_%\",\"value\":\"HomeNet\"}],\"canPopupAtSameTime\":true}");
            var dialogId = (string)Json(response)["ToastDialogId"];
            var toast = WaitForToast("Connected to HomeNet");
            Assert.NotNull(toast);
            Assert.Contains("scenario=\"urgent\"", ToastReader.ReadToast(toast));

            Assert.Equal("Succeed", Send("SystemManagement.Messaging", "Dismiss-Message", "{\"ToastDialogId\":\"" + dialogId + "\"}").ErrorDesc);
            Assert.False(File.Exists(toast));
            Assert.Equal("Failed", Send("SystemManagement.Messaging", "Dismiss-Message", "{\"ToastDialogId\":\"" + dialogId + "\"}").ErrorDesc);
            Assert.Equal(-1, Send("SystemManagement.Messaging", "Trigger-Message", "{\"id\":\"" + Guid.NewGuid() + "\",\"associatedApp\":\"" + Companion + "\"}").ErrorCode);
        }

        [Fact]
        public void QueuedMessageIsShownFromTheQueue()
        {
            var response = Send("SystemManagement.Messaging", "Queue-Message",
                "{\"Id\":\"5f0c2b8e-7a43-4c1e-9d2a-3e6b1c0a9f11\",\"AssociatedApp\":\"" + Companion + "\",\"Resources\":[{\"Key\":\"%_USER_%\",\"Value\":\"Ann\"}]}");
            Assert.Equal(0, (int)Json(response)["Result"]);
            Assert.NotNull(WaitForToast("Hello Ann", true));
            Assert.Equal(1, (int)Json(Send("SystemManagement.Messaging", "Queue-Message", "{\"Id\":\"" + Guid.NewGuid() + "\",\"AssociatedApp\":\"" + Companion + "\"}"))["Result"]);
        }

        /// <summary>Queues a message of the addin's own, written beside its dll with the given fields and toast text.</summary>
        private static Response QueueOwnMessage(string fields, string text)
        {
            var id = Guid.NewGuid().ToString();
            var file = Path.Combine(Path.GetDirectoryName(typeof(Entry.AddinEntry).Assembly.Location), "Messages", id + ".json");
            File.WriteAllText(file,
                "{\"Id\":\"" + id + "\",\"Title\":\"" + text + "\",\"Category\":\"Reminder\",\"Association\":\"" + Companion + "\",\"FormatVersion\":\"1.1.0\"," + fields +
                "\"MessageType\":\"WindowsToastMessage\",\"Aumid\":\"" + Companion + "!App\",\"Pfn\":\"" + Companion + "\"," +
                "\"TemplateData\":\"<toast><visual><binding template=\\\"ToastGeneric\\\"><text>" + text + "</text></binding></visual></toast>\"}");
            var response = Send("SystemManagement.Messaging", "Queue-Message", "{\"Id\":\"" + id + "\",\"AssociatedApp\":\"" + Companion + "\"}");
            File.Delete(file);
            return response;
        }

        [Fact]
        public void QueuedMessageIsShownOnTheLastDayOfItsWindow()
        {
            var today = DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            QueueOwnMessage("\"RequestRequired\":\"true\",\"DisplayStartDate\":\"" + today + "\",\"DisplayEndDate\":\"" + today + "\",", "Today only");
            Assert.NotNull(WaitForToast("Today only", true));
        }

        [Fact]
        public void QueueGoesOnPastAMessageWithoutRequestRequired()
        {
            Assert.Equal(0, (int)Json(QueueOwnMessage(string.Empty, "Not asked for"))["Result"]);
            QueueOwnMessage("\"RequestRequired\":\"true\",", "Queued after it");
            Assert.NotNull(WaitForToast("Queued after it", true));
        }

        [Fact]
        public void EarbudsLowBatteryQueuedAsTheNoiseCancellingAddinQueuesItIsShown()
        {
            var response = Send("SystemManagement.Messaging", "Queue-Message", "{\"id\":\"c55db6fd-e80e-4ee4-9657-5012aed63e7b\",\"associatedApp\":\"" + Companion +
                "\",\"resources\":[{\"key\":\"%_model_%\",\"value\":\"X9 Buds\"},{\"key\":\"%_battery_level_left_%\",\"value\":\"8%\"}]}");

            Assert.Equal(0, (int)Json(response)["Result"]);
            Assert.NotNull(WaitForToast("X9 Buds: battery low", true));
        }

        [Fact]
        public void CmsNotificationIsAddedUnderItsConvertedCategory()
        {
            var response = Send("NotificationCenter", "Add-CMSNotification",
                "{\"version\":\"2\",\"data\":{\"Id\":\"c2608931-a756-49ba-b8e0-85406fa76b43\",\"AssociatedApp\":\"" + Companion + "\",\"Resources\":[{\"Key\":\"%_WIFI_NAME_%\",\"Value\":\"Cafe\"}]}}");
            Assert.Equal(0, response.ErrorCode);
            var listed = Json(Send("NotificationCenter", "Get-Notifications", "{\"version\":\"2\",\"data\":{\"Type\":\"Content\",\"Category\":\"All\"}}"));
            var added = listed.Single(n => (string)n["Id"] == "c2608931-a756-49ba-b8e0-85406fa76b43");
            Assert.Equal("InappMessageTile", (string)added["Category"]);
            Assert.Equal("Connected to Cafe", (string)added["Title"]);
        }

        [Fact]
        public void ToastClickLaunchesItsProtocol()
        {
            var response = Send("SystemManagement.Messaging", "Forward-MessageInvocation",
                "{'arguments':'evritra-vantage3:system-updates?notificationid=3706C6B6-FC4A-4A7A-9570-5A2B52721A61&buttonClicked=Launch&activationType=protocol'}");
            Assert.Equal(0, response.ErrorCode);
            Assert.Contains("evritra-vantage3:system-updates?notificationid=3706C6B6", File.ReadAllText(Path.Combine(Root, "launched.txt")));
            Assert.Equal("Parameter is invalid.", Send("SystemManagement.Messaging", "Forward-MessageInvocation", "").ErrorDesc);
        }

        [Fact]
        public void DailyEventShowsTheMessagesNobodyAskedFor()
        {
            ((AddinBase)Addin).OnSchedulerEvent(new Evritra.VantageService.Utilities.EventHub.EventArgs.ScheduleEventArgs { TaskName = "GenericMessagingAddin.Daily" });
            Assert.NotNull(WaitForToast("Keep your device up to date.", true));
        }

        [Fact]
        public void DesktopMessageIsHandedToTheDesktopAgentsWindow()
        {
            var manager = Evritra.Messaging.Desktop.Agent.Services.MessageManager.GetInstance();
            Send("SystemManagement.Messaging", "Queue-Message", "{\"Id\":\"2c9d7e31-5a4b-4f0c-b6e2-8d1f3a5c7e90\",\"AssociatedApp\":\"" + Companion + "\"}");
            // The message window (WPF, not here) pulls the message and sets the user's choice.
            Assert.True(SpinWait.SpinUntil(() => manager.GetNextMessage() != null, 15000));
            var message = manager.GetNextMessage();
            Assert.Equal("Keep your battery healthy", message.Header);
            manager.SetResult(message.Id, new Evritra.Messaging.Desktop.Agent.Model.DesktopResult { DesktopDisplayResult = Evritra.Messaging.Desktop.Agent.Model.DesktopDisplayResult.DisplayedAndClicked });

            // The showing is recorded as clicked (transaction type 3).
            Assert.True(SpinWait.SpinUntil(() => Transactions().Any(t => (string)t["MessageId"] == "2c9d7e31-5a4b-4f0c-b6e2-8d1f3a5c7e90" && (int)t["Type"] == 3), 5000));
        }

        private static JArray Transactions()
        {
            try
            {
                // Read as sharing write: under Mono a reader that doesn't makes the addin's write fail after truncating the file.
                using (var reader = new StreamReader(new FileStream(Path.Combine(Root, "Evritra", "Vantage", "Messaging", "transactions.json"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return JArray.Parse(reader.ReadToEnd());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is Newtonsoft.Json.JsonException)
            {
                return new JArray();
            }
        }
    }
}
