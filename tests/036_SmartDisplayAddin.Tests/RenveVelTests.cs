using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json.Linq;
using RenveVel.Model;
using RenveVel.Model.MessageHistory;
using RenveVel.Services;
using RenveVel.Utilities;
using Xunit;

namespace SmartDisplayAddin.Tests
{
    /// <summary>
    /// RenveVel (SystemManagement.WiFiSecurity) as the host serves it, over the Wi-Fi security SDK stand-in's networks.
    /// </summary>
    [Collection("service")]
    public class RenveVelTests
    {
        private readonly ServiceRouter _service;

        public RenveVelTests(ServiceRouter service)
        {
            _service = service;
            _service.Send("Set-State", "{\"SettingList\":[{\"key\":\"UserPreference\",\"value\":\"true\"}]}");
        }

        private static string Setting(string payload, string key) =>
            (string)JObject.Parse(payload)["SettingList"].First(s => (string)s["key"] == key)["value"];

        [Fact]
        public void StateSetIsTheStateRead()
        {
            var set = _service.Send("Set-State", "{\"SettingList\":[{\"key\":\"UserPreference\",\"value\":\"false\"}]}");
            var read = _service.Send("Get-State", "{\"SettingList\":[{\"key\":\"AppPfn\",\"value\":\"E046963F.EvritraCompanion_k1h2ywk1493x8\"}]}");

            Assert.Equal("false", Setting(set.Payload, "UserPreference"));
            Assert.Equal("false", Setting(read.Payload, "UserPreference"));
            Assert.Equal("true", Setting(read.Payload, "HasEverUsed"));
            Assert.Equal("true", Setting(read.Payload, "IsSupported"));
        }

        [Fact]
        public void NetworksAroundAreAssessedFromTheirSigns()
        {
            var networks = JArray.Parse(_service.Send("Get-WiFiAssessment").Payload);

            Assert.Equal(new[] { "HomeNet:0:True", "CafeFree:1:False", "FreeAirport:1:False" },
                networks.Select(n => $"{n["WiFiName"]}:{n["AssessmentLevel"]["Item1"]}:{n["IsConnected"]}"));
            Assert.Equal("Another access point uses this network's name.", (string)networks[2]["AssessmentReasons"][0]["Item2"]);
        }

        [Fact]
        public void HistoryListsTheConnectedNetworkOnce()
        {
            var filter = "{\"PeriodType\":\"Day\",\"PeriodNumber\":1,\"RemoveDuplicate\":true}";
            _service.Send("GetNetworkHistoryListAsync", filter);
            _service.WiFiSecurity.Addin.OnWlanEvent(new WlanEventArgs { Trigger = WlanEventTrigger.Disconnected });
            _service.WiFiSecurity.Addin.OnWlanEvent(new WlanEventArgs { Trigger = WlanEventTrigger.Connected });

            var history = JArray.Parse(_service.Send("GetNetworkHistoryListAsync", filter).Payload);

            Assert.Single(history, h => (string)h["WiFiName"] == "HomeNet");
        }

        /// <summary>
        /// Connecting to a network the SDK finds suspicious, with the companion app installed, shows the yellow toast for it
        /// (through the messaging addin) and records it.
        /// </summary>
        [Fact]
        public void ConnectingToASuspiciousNetworkShowsTheYellowToast()
        {
            const string package = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\E046963F.EvritraCompanion_10.2202.1.0_x64__k1h2ywk1493x8";
            Registry.LocalMachine.CreateSubKey(package).Close();
            _service.ConnectTo("FreeAirport");
            try
            {
                _service.WiFiSecurity.Addin.OnWlanEvent(new WlanEventArgs { Trigger = WlanEventTrigger.Connected });

                Request toast = null;
                for (var i = 0; i < 50 && toast == null; i++)
                {
                    Thread.Sleep(200);
                    toast = _service.NotServed.FirstOrDefault(r => r.Command == "Queue-Message" && r.Payload.Contains("FreeAirport"));
                }

                Assert.Equal(PluginConstants.Get.NotificationIDYellowNetworkConnected, (string)JObject.Parse(toast.Payload)["id"]);
                Assert.Contains(UserDataAgent.Instance.GetMessageHistory().Networks, n => n.Ssid == "FreeAirport" && n.Records.Any(r => r.Level == AssessmentLevel.Yellow));
            }
            finally
            {
                _service.ConnectTo("HomeNet");
                _service.WiFiSecurity.Addin.OnWlanEvent(new WlanEventArgs { Trigger = WlanEventTrigger.Disconnected });
                Registry.LocalMachine.DeleteSubKey(package, false);
            }
        }

        /// <summary>
        /// "Don't warn me" on a yellow network's toast marks its latest yellow toast Ignore; that network gets no yellow
        /// toast again.
        /// </summary>
        [Fact]
        public void IgnoredYellowToastSilencesTheNetwork()
        {
            var history = new MessageHistory();
            history.Networks.Add(new MessageNetwork { Ssid = "CafeFree" });
            history.Networks[0].Records.Add(new MessageRecord { Level = AssessmentLevel.Yellow, No = 1 });
            history.Networks[0].Records.Add(new MessageRecord { Level = AssessmentLevel.Yellow, No = 2 });
            UserDataAgent.Instance.SaveMessageHistory(history);

            _service.WiFiSecurity.Addin.OnCustomEvents(new Event
            {
                Name = "RenveVel_MessagingNotification",
                EventArgs = "{\"notificationId\":\"" + PluginConstants.Get.NotificationIDYellowNetworkConnected +
                    "\",\"notificationArguments\":\"PARAM?choice=cancel&network=CafeFree&plugin=RenveVel\",\"plugin\":\"RenveVel\"}",
            });
            NotificationAndUserDataManager.Instance.YellowNetworkConnected("CafeFree");

            var records = UserDataAgent.Instance.GetMessageHistory().Networks.Single().Records;
            Assert.Equal(new MessageAction?[] { null, MessageAction.Ignore }, records.Select(r => r.Action));
        }

        /// <summary>
        /// "Don't warn me" on a yellow toast, or "Trust" on a red one, for a network whose history holds no toast
        /// of that level marks nothing.
        /// </summary>
        [Theory]
        [InlineData(AssessmentLevel.Red, "Yellow", "cancel")]
        [InlineData(AssessmentLevel.Yellow, "Red", "trust")]
        public void ToastChoiceForANetworkWithNoRecordOfItsLevelMarksNothing(AssessmentLevel recorded, string toastLevel, string choice)
        {
            var history = new MessageHistory();
            history.Networks.Add(new MessageNetwork { Ssid = "CafeFree" });
            history.Networks[0].Records.Add(new MessageRecord { Level = recorded, No = 1 });
            UserDataAgent.Instance.SaveMessageHistory(history);

            var notificationId = toastLevel == "Red" ? PluginConstants.Get.NotificationIDRedNetworkConnected
                : PluginConstants.Get.NotificationIDYellowNetworkConnected;
            _service.WiFiSecurity.Addin.OnCustomEvents(new Event
            {
                Name = "RenveVel_MessagingNotification",
                EventArgs = "{\"notificationId\":\"" + notificationId + "\",\"notificationArguments\":\"PARAM?choice=" + choice +
                    "&network=CafeFree&plugin=RenveVel\",\"plugin\":\"RenveVel\"}",
            });

            Assert.Null(UserDataAgent.Instance.GetMessageHistory().Networks.Single().Records.Single().Action);
        }
    }
}
