using System.Linq;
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

            Assert.Equal("HomeNet", (string)history.Single()["WiFiName"]);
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
    }
}
