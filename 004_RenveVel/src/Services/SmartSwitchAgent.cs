using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Newtonsoft.Json.Linq;

namespace RenveVel.Services
{
    public interface ISmartSwitchAgent
    {
        void SetEnableSwitch(bool enable);
        void SetActualSwitchStatus(bool isOn);
        WifiQuality GetWifiQuality();
    }

    public class WifiQuality
    {
        public List<WifiQualityItem> WifiQualityItems { get; set; } = new List<WifiQualityItem>();
    }

    public class WifiQualityItem
    {
        public string Name { get; set; }

        public int Score { get; set; }
    }

    /// <summary>
    /// The smart (AP) switch lives in SmartDisplayAddin (Vantage.SmartWireless), reached through the service: it is told
    /// whether the switch may be offered and whether it is on, and asked the networks' quality scores.
    /// </summary>
    public class SmartSwitchAgent : ISmartSwitchAgent
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private const string Contract = "Vantage.SmartWireless";

        private static Task _told = Task.CompletedTask;

        /// <summary>
        /// In the background and in order: the wireless addin waits for its engine before it answers.
        /// </summary>
        public void SetEnableSwitch(bool enable) => Tell("Set-EnableSwitch", enable ? "true" : "false");

        public void SetActualSwitchStatus(bool isOn) => Tell("Set-SwitchStatus", isOn ? "true" : "false");

        public WifiQuality GetWifiQuality()
        {
            var reply = Send("Get-WifiQuality", string.Empty);
            var quality = new WifiQuality();
            if (reply?.ErrorCode != 0 || string.IsNullOrWhiteSpace(reply.Payload))
            {
                return quality;
            }

            var token = JToken.Parse(reply.Payload);
            var items = token is JArray array ? array : token["WifiQualityItems"] as JArray ?? new JArray();
            quality.WifiQualityItems = items.Select(i => new WifiQualityItem { Name = (string)(i["Name"] ?? i["ssid"]), Score = (int?)(i["Score"] ?? i["score"]) ?? 0 }).ToList();
            return quality;
        }

        private static void Tell(string command, string payload)
        {
            lock (ServiceEndpoint)
            {
                _told = _told.ContinueWith(_ => Send(command, payload));
            }
        }

        private static Response Send(string command, string payload)
        {
            var request = new Request { Contract = Contract, Command = command, Payload = payload };
            var reply = Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(request.ToJson()));
            if (reply?.ErrorCode != 0)
            {
                LogUtil.Logger.Warn($"{Contract} {command}: {reply?.ErrorCode} {reply?.ErrorDesc}");
            }

            return reply;
        }
    }
}
