using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartScenarioAddin.Tests
{
    /// <summary>
    /// Drives the three contracts of SmartPanelAddin through HandleRequest on the addin the host finds in
    /// SmartPanelAddin.dll; the panel's dlls are the stand-ins TconSDK, ACMSDK, BiosOD and SEAttentionPlugin64.
    /// </summary>
    [Collection("service")]
    public class SmartPanelAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("SmartPanelAddin", typeof(SmartPanelAddin.Entry.AddinEntry).Assembly.Location);

        private static Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        [Fact]
        public void AColourScenerySetIsReadBackAndOneOutOfRangeIsRefused()
        {
            Assert.Equal(1, (int)JObject.Parse(Send("TconColorResponder", "GetAbility").Payload)["ability"]);

            Send("TconColorResponder", "SetColorManagerState", "2");
            var refused = Send("TconColorResponder", "SetColorManagerState", "6");

            Assert.Equal("2", Send("TconColorResponder", "GetColorManagerState").Payload);
            Assert.Equal(3, refused.ErrorCode);
        }

        [Fact]
        public void OverdriveSetIsReadBack()
        {
            Assert.Equal(0, Send("BiosODResponder", "SetODStatus", "1").ErrorCode);
            Assert.Equal("1", Send("BiosODResponder", "GetODStatus").Payload);

            Send("BiosODResponder", "SetODStatus", "0");
            Assert.Equal("0", Send("BiosODResponder", "GetODStatus").Payload);
        }

        [Fact]
        public void AttentionStatusAndDelaySetAreReadBackAndADelayOutOfRangeIsRefused()
        {
            Send("SmartAttentionResponder", "SetAttentionStatusCommand", "2");
            Send("SmartAttentionResponder", "SetAttentionDelayCommand", "30");
            var refused = Send("SmartAttentionResponder", "SetAttentionDelayCommand", "3");

            var attention = JObject.Parse(Send("SmartAttentionResponder", "GetAttentionCommand").Payload);
            Assert.Equal("2", (string)attention["Status"]);
            Assert.Equal(30, (int)attention["Delay"]);
            Assert.Equal("Invalid parameter", refused.ErrorDesc);
        }
    }
}
