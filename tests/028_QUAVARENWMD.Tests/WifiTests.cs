using System;
using System.IO;
using System.Linq;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.SRV.common;
using QUAVAREN.WMD.wmgsrv;
using Xunit;

namespace QUAVAREN.WMD.Tests
{
    /// <summary>WifiInfoService as the optimizer host drives it, over the WLAN stand-in given a device-state file.</summary>
    [Collection("wlan")]
    public class WifiTests : IDisposable
    {
        private static readonly Guid Itf = Guid.Parse("5b1c2f7e-3a41-4c55-9d2e-1f0a6b7c8d90");
        private readonly string _state = Path.GetTempFileName();

        public WifiTests()
        {
            File.WriteAllText(_state, @"{ 'interfaces': [ { 'id': '" + Itf + @"', 'description': 'wlan0', 'txRate': 866000, 'rxRate': 866000,
                'connected': { 'profile': 'Home', 'bssid': '02:00:5e:00:00:11' }, 'profiles': { 'Home': { 'ssid': 'Home', 'key': 'k1' } },
                'networks': [
                  { 'ssid': 'Home', 'auth': 7, 'cipher': 4, 'key': 'k1', 'bss': [
                    { 'bssid': '02:00:5e:00:00:11', 'rssi': -48, 'frequency': 5180000, 'phy': 10, 'bandwidth': 80, 'utilization': 40 } ] },
                  { 'ssid': 'Cafe', 'auth': 1, 'cipher': 0, 'bss': [
                    { 'bssid': '02:00:5e:00:00:21', 'rssi': -67, 'frequency': 2437000, 'phy': 7, 'bandwidth': 20, 'utilization': 200 } ] },
                  { 'ssid': 'Office', 'auth': 7, 'cipher': 4, 'key': 'k2', 'bss': [
                    { 'bssid': '02:00:5e:00:00:31', 'rssi': -60, 'frequency': 6135000, 'phy': 10, 'bandwidth': 160, 'utilization': 20 } ] } ] } ] }");
            Environment.SetEnvironmentVariable("WLAN_DEVICE_STATE", _state);
            while (CommonService.GetInstance().GetErrorMsg().Code != 0) { }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WLAN_DEVICE_STATE", null);
            File.Delete(_state);
        }

        [Fact]
        public void ListsAndScoresTheNetworksOfTheDevice()
        {
            var wifi = WifiInfoService.GetInstance();
            Assert.Equal(0, wifi.ScanNetworksAsync(TimeSpan.FromSeconds(5)));
            var aps = wifi.GetWifiList().ToDictionary(a => a.Ssid);
            Assert.Equal("02:00:5e:00:00:11", wifi.GetCurrentBssId());
            Assert.Equal(new object[] { 5f, 36, 80, "802.11ax" }, new object[] { aps["Home"].Band, aps["Home"].ChannelId, aps["Home"].Bandwidth, aps["Home"].Protocol });
            Assert.Equal(new object[] { 6f, 37, 160 }, new object[] { aps["Office"].Band, aps["Office"].ChannelId, aps["Office"].Bandwidth });
            Assert.Equal(2.4f, aps["Cafe"].Band);
            Assert.True(aps["Office"].Score > aps["Home"].Score && aps["Home"].Score > aps["Cafe"].Score);
        }

        [Fact]
        public void ConnectsWithTheRightKeyOnlyAndDropsTheProfileItMadeOnFailure()
        {
            var wifi = WifiInfoService.GetInstance();
            var office = new ConnectParam { InterfaceId = Itf, Ssid = "Office", BssId = "02:00:5e:00:00:31", BssType = 1, Dot11AuthAlgorithm = 7, Dot11CipherAlgorithm = 4 };
            office.Uky = "wrong";
            Assert.False(wifi.Connect(office).Result);
            Assert.DoesNotContain("Office", wifi.GetConnectedApList());
            office.Uky = "k2";
            Assert.True(wifi.Connect(office).Result);
            Assert.Equal("02:00:5e:00:00:31", wifi.GetCurrentBssId());
            Assert.True(wifi.DisConnect(Itf));
            Assert.Equal("00:00:00:00:00:00", wifi.GetCurrentBssId());
        }

        private sealed class Listener : NorveFen.IWifiScanCompeletedHandler, NorveFen.IWifiCurrentApScoreHandler
        {
            public readonly System.Threading.ManualResetEventSlim Scanned = new System.Threading.ManualResetEventSlim();
            public readonly System.Collections.Concurrent.BlockingCollection<BssNetworkInfo> Scores = new System.Collections.Concurrent.BlockingCollection<BssNetworkInfo>();

            public void OnScanCompeleted(int state) => Scanned.Set();

            public void OnCurrentApScoreChangedHandler(BssNetworkInfo info) => Scores.Add(info);
        }

        [Fact]
        public void NotifiesScanCompletionAndPollsTheConnectedApScore()
        {
            var wifi = WifiInfoService.GetInstance();
            wifi.Stop();
            wifi.Start();
            var listener = new Listener();
            wifi.RegistryScanCompeleted(listener);
            wifi.RegistryCurrentApScoreChanged(200, listener);
            try
            {
                wifi.ScanNetworksAsync(TimeSpan.FromSeconds(5));
                Assert.True(listener.Scanned.Wait(5000));
                Assert.True(listener.Scores.TryTake(out BssNetworkInfo current, 10000));
                Assert.Equal("02:00:5e:00:00:11", current.BssId);
                Assert.InRange(current.Score, 1, 100);
            }
            finally
            {
                wifi.UnRegistryCurrentApScoreChanged();
                wifi.UnRegistryScanCompeleted();
            }
        }

        [Fact]
        public void AHiddenNetworkOfTheRawListIsListedBesideTheOthers()
        {
            string raw = @"[ { 'InterfaceGuid': '" + Itf + @"', 'AvailableNetworks': [
                { 'strProfileName': 'Attic', 'bssEntries': [ { 'ucDot11MacAddress': '02:00:5e:00:00:41', 'lRssi': -50, 'ulChCenterFrequency': 2412000, 'informationElements': '' } ] },
                { 'ssid': 'Cafe', 'bssEntries': [ { 'ucDot11MacAddress': '02:00:5e:00:00:21', 'lRssi': -67, 'ulChCenterFrequency': 2437000, 'informationElements': '' } ] } ] } ]";
            Assert.Equal(new[] { "", "Cafe" }, WifiInfoService.GetInstance().GetWifiListV2(raw).Select(a => a.Ssid));
        }

        [Fact]
        public void WithoutWlanServiceTheListIsEmptyAndTheErrorIsQueued()
        {
            File.Delete(_state);
            Assert.Empty(WifiInfoService.GetInstance().GetWifiList());
            Assert.Equal(ErrorCodes.GetWifiInfoError, CommonService.GetInstance().GetErrorMsg().Code);
        }

        [Fact]
        public void SubChannelsFollowTheBandPlans()
        {
            Assert.Equal(new[] { 36, 40, 44, 48 }, ChannelManager.GetSubChannels(44, 5, 80));
            Assert.Equal(new[] { 149, 153, 157, 161 }, ChannelManager.GetSubChannels(157, 5, 80));
            Assert.Equal(new[] { 33, 37, 41, 45, 49, 53, 57, 61 }, ChannelManager.GetSubChannels(37, 6, 160));
            Assert.Equal(new[] { 6 }, ChannelManager.GetSubChannels(6, 2.4f, 40));
        }
    }
}
