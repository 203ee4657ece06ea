using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarneVel.CoreAddin.Tests
{
    /// <summary>
    /// Drives VantageCoreAddin through HandleRequest on the addin the host finds in VantageCoreAddin.dll. Its data
    /// lives under a ProgramData of the test run; the events it fires reach a stand-in of the service's event hub on
    /// the service endpoint; the web-app config server, named in the cloud settings, is a listener of the test.
    /// </summary>
    [Collection("core")]
    public class CoreAddinTests
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private const string ConfigPrefix = "http://127.0.0.1:8762/";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string WinRTState = Path.Combine(Root, "winrt-device-state.json");
        private static readonly string EnergyDrvState = Path.Combine(Root, "energydrv-state");
        private static readonly BlockingCollection<Event> Fired = new BlockingCollection<Event>();
        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("WMI_DEVICE_STATE", Path.Combine(Root, "wmi-device-state.json"));
            Environment.SetEnvironmentVariable("WINRT_DEVICE_STATE", WinRTState);
            Environment.SetEnvironmentVariable("ENERGYDRV_STATE", EnergyDrvState);
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "wmi-device-state.json"), "{\"Evritra_BiosSetting\":{\"instances\":[" +
                "{\"InstanceName\":\"0_0\",\"CurrentSetting\":\"SecureWipe,Enable\"},{\"InstanceName\":\"0_1\",\"CurrentSetting\":\"LogoDIY,Enable\"}]}}");
            // The uninstall keys the addin watches are opened as it starts.
            Registry.LocalMachine.CreateSubKey(UninstallKey).Dispose();
            var dll = typeof(Entry.AddinEntry).Assembly.Location;
            var clients = new[] { new { Id = "Baiying", Name = "Baiying", FetchServer = ConfigPrefix.TrimEnd('/') } };
            // The settings shipped beside the dll, with the clients served.
            var settings = JObject.Parse(File.ReadAllText(Path.ChangeExtension(dll, "CloudSettings.json")));
            settings["SupportedClients"] = JsonConvert.SerializeObject(clients);
            File.WriteAllText(Path.ChangeExtension(dll, "CloudSettings.json"), settings.ToString());
            var hub = new RpcServer(ServiceEndpoint);
            Assert.True(hub.Start((string request, out string response, uint pid) =>
            {
                var req = Request.FromJson(request);
                if (req.Contract == "GarneVel.EventHub" && req.Command == "FireEvent")
                {
                    Fired.Add(Event.FromJson(req.Payload));
                }

                response = new Response().ToJson();
                return true;
            }));
            return GarneVel.AddinHost.AddinHost.LoadAddin("VantageCoreAddin", dll);
        }

        private static Response Send(string contract, string command, string payload = null)
        {
            return Addin.HandleRequest(new Request
            {
                Contract = contract, Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false)
            }, null);
        }

        private static Event WaitFor(string name, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Fired.TryTake(out var ev, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (ev.Name == name)
                {
                    return ev;
                }
            }

            return null;
        }

        [Fact]
        public void SettingWrittenIsReadBackListedAndGoneWithItsTable()
        {
            var setting = "{\"Key\":\"Uid\",\"Component\":\"Shell\",\"UserName\":\"Uid\",\"Value\":\"abc\"}";
            Assert.Equal("Succeed", Send("GarneVel.AddinSetting", "WriteSetting", setting).ErrorDesc);

            var read = Send("GarneVel.AddinSetting", "ReadSetting", "{\"Key\":\"Uid\",\"Component\":\"Shell\",\"UserName\":\"Uid\"}");
            Assert.Equal("abc", (string)JObject.Parse(read.Payload)["Value"]);
            var all = JArray.Parse(Send("GarneVel.AddinSetting", "ReadAllSettings", "{\"Component\":\"Shell\",\"UserName\":\"Uid\"}").Payload);
            Assert.Equal("Uid", (string)all.Single()["Key"]);

            Assert.Equal(0, Send("GarneVel.AddinSetting", "DeleteTable", "{\"Component\":\"Shell\"}").ErrorCode);
            Assert.Equal(404, Send("GarneVel.AddinSetting", "ReadSetting", "{\"Key\":\"Uid\",\"Component\":\"Shell\",\"UserName\":\"Uid\"}").ErrorCode);
            Assert.Equal(400, Send("GarneVel.AddinSetting", "WriteSetting", "{\"Key\":\"Uid\"}").ErrorCode);
        }

        [Fact]
        public void SubtreeSetIsTheSubtreeReadAndKeysOutsideTheListStayUnwritten()
        {
            var key = @"HKCU\SOFTWARE\Evritra\CoreTests\" + Guid.NewGuid().ToString("N");
            var outside = @"HKCU\SOFTWARE\Other\CoreTests";
            var payload = new JObject
            {
                ["keyList"] = new JArray(
                    new JObject { ["location"] = key + @"\Child", ["keyChildren"] = new JArray(new JObject { ["type"] = 0, ["name"] = "Mode", ["value"] = "On" }) },
                    new JObject { ["location"] = outside, ["keyChildren"] = new JArray(new JObject { ["type"] = 0, ["name"] = "Mode", ["value"] = "On" }) })
            }.ToString();

            Assert.Equal("Succeed", Send("SystemUtilities.Registry-Get-KeyChildren", "Set-KeyChildren", payload).ErrorDesc);

            var read = Send("SystemUtilities.Registry-Get-KeyChildren", "Get-KeyChildren", "{\"keyList\":[{\"location\":\"" + key.Replace(@"\", @"\\") + "\"}]}");
            var child = JObject.Parse(read.Payload)["keyList"].Single(k => string.Equals((string)k["location"], key + @"\Child", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("On", (string)child["keyChildren"].Single(c => (string)c["name"] == "Mode")["value"]);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Other\CoreTests"));
        }

        [Fact]
        public void WatchedRegistryValueChangeIsFiredAsRegistryChangeEventInEachSubscribersForm()
        {
            var sub = @"SOFTWARE\Evritra\CoreTests\Watch" + Guid.NewGuid().ToString("N");
            Registry.CurrentUser.CreateSubKey(sub).SetValue("State", "1");
            // A second subscriber writes the key in capitals.
            var forms = new[] { @"HKCU\" + sub, (@"HKCU\" + sub).ToUpperInvariant() };
            var keys = "{\"Keys\":[" + string.Join(",", forms.Select(f => "{\"KeyPath\":\"" + f.Replace(@"\", @"\\") + "\",\"ValueName\":\"State\"}")) + "]}";
            Assert.Equal(0, Send("GarneVel.RegistryEvent", "SubscribeRegChange", keys).ErrorCode);

            Registry.CurrentUser.CreateSubKey(sub).SetValue("State", "2");

            var told = forms.Select(_ => RegistryChangeEventArgs.FromJson(WaitFor("RegistryChangeEvent", TimeSpan.FromSeconds(10))?.EventArgs)).ToArray();
            Assert.Equal(forms.OrderBy(f => f, StringComparer.Ordinal), told.Select(a => a.KeyPath).OrderBy(f => f, StringComparer.Ordinal));
            Assert.All(told, args => Assert.Equal(new[] { "State", "1", "2" }, new[] { args.ValueName, args.OldValue, args.NewValue }));
            Send("GarneVel.RegistryEvent", "UnSubscribeRegChange", keys);
        }

        [Fact]
        public void DeviceInfoReportsThisMachine()
        {
            var memory = JObject.Parse(Send("VantageService.DeviceInfo", "Get-MemoryUsage").Payload);
            Assert.Equal((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory, (long)memory["totalSizeInBytes"]);

            var disks = JObject.Parse(Send("VantageService.DeviceInfo", "Get-DiskInfo").Payload)["disks"].Single();
            Assert.Contains(disks["partitions"], p => (string)p["driveLetter"] == "/" && (long)p["sizeInBytes"] == new DriveInfo("/").TotalSize);

            var machine = JObject.Parse(Send("VantageService.DeviceInfo", "Get-DeviceInfo").Payload);
            Assert.False(string.IsNullOrEmpty((string)machine["cpu"]["name"]));
            Assert.Equal((long)memory["totalSizeInBytes"], (long)machine["memorys"].Single()["sizeInBytes"]);
        }

        [Fact]
        public void SystemMetricsReadBackKeepTheirNetworksAndGpu()
        {
            var json = "{\"networks\":[{\"name\":\"eth0\",\"isWlan\":false,\"authenticationType\":null,\"encryptionType\":null,\"connectivityLevel\":null," +
                "\"signalBars\":null,\"category\":null,\"speed\":1000000,\"downloadSpeedBps\":10.0,\"uploadSpeedBps\":2.0}]," +
                "\"memoryUsage\":{\"totalSizeInBytes\":8000,\"avaliableSize\":4000},\"cpuLoad\":12.5,\"cpuGhz\":2.4,\"gpu\":{\"name\":\"iGPU\",\"utilization\":30.0}}";

            Assert.Equal(json, PayloadTypes.DeviceInfo.SystemMetrics.FromJson(json).ToJson());
        }

        [Fact]
        public void MonitoredBleDeviceStartsTheScanAndReleasingItStopsIt()
        {
            Assert.Equal("[\"aa:bb\"]", Send("Vantage.BleDeviceMonitor", "Start", "[\"aa:bb\"]").Payload);
            Assert.Equal("\"Scanning\"", Send("Vantage.BleDeviceMonitor", "ResetBleScan").Payload);

            Assert.Equal("[]", Send("Vantage.BleDeviceMonitor", "Stop", "[\"aa:bb\"]").Payload);
            Assert.Equal("\"Off\"", Send("Vantage.BleDeviceMonitor", "ResetBleScan").Payload);
            Assert.Equal(400, Send("Vantage.BleDeviceMonitor", "Start").ErrorCode);
        }

        [Fact]
        public void ScanFiresTheAdvertisementOfEachDeviceHeard()
        {
            // The earphone's manufacturer data: product A089, sequence 07, battery 50 4B 3C, pairing 01.
            var earphone = "A0-89-00-00-00-07-50-4B-3C-A0-B1-C2-D3-E4-F5-01";
            File.WriteAllText(WinRTState, "{'bleAdvertisements':[{'address':'C0-FF-EE-00-11-22','manufacturerData':[{'companyId':6127,'data':'" + earphone +
                "'}]},{'address':'C0-FF-EE-00-11-33','manufacturerData':[{'companyId':76,'data':'02-15-01'}]}]}");

            Assert.Equal("\"Scanning\"", Send("Vantage.BleDeviceMonitor", "StartBleScan").Payload);

            var heard = new[] { WaitFor("BleAdvertisementEvent", TimeSpan.FromSeconds(10)), WaitFor("BleAdvertisementEvent", TimeSpan.FromSeconds(10)) }
                .Select(e => JObject.Parse(e.EventArgs)).OrderBy(a => (string)a["BluetoothAddress"]).ToArray();
            Send("Vantage.BleDeviceMonitor", "StopBleScan");
            Assert.Equal(new[] { "17EF", "A089", "C0-FF-EE-00-11-22", earphone }, new[] { "VendorId", "ProductId", "BluetoothAddress", "BLEAdvertisementData" }.Select(k => (string)heard[0][k]));
            Assert.Equal(0xC0FFEE001122UL, (ulong)heard[0]["BluetoothLEAddress"]);
            Assert.Equal("504b3c", ((string)heard[0]["BLEAdvertisementData"]).Replace("-", "").ToLower().Substring(12, 6));
            Assert.Equal("004C", (string)heard[1]["VendorId"]);
        }

        [Fact]
        public void ScanStartedAfterSuspendAndResumeScans()
        {
            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.SystemSuspend });
            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.SystemResume });

            Assert.Equal("\"Scanning\"", Send("Vantage.BleDeviceMonitor", "StartBleScan").Payload);
            Send("Vantage.BleDeviceMonitor", "StopBleScan");
        }

        [Fact]
        public void AdapterChangedInTheEnergyDriverIsFiredOnResume()
        {
            File.WriteAllText(EnergyDrvState, "adapter_vid 17EF\nadapter_pid 0A01\n");
            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.SystemResume });
            while (Fired.TryTake(out _))
            {
            }

            File.WriteAllText(EnergyDrvState, "adapter_vid 17EF\nadapter_pid 0A02\n");
            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.SystemResume });

            Assert.NotNull(WaitFor("AcAdapterChangedEvent", TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void FirstStartIsInTheQuietPeriod()
        {
            Assert.True((bool)JObject.Parse(Send("VantageService.OOBE", "Calc-QuietPeriod").Payload)["isQuietPeriod"]);
        }

        /// <summary>The config server: each path asked for is recorded and answered with its file, or 404.</summary>
        private static System.Net.HttpListener Serve(Dictionary<string, byte[]> files, BlockingCollection<string> requested)
        {
            var server = new System.Net.HttpListener();
            server.Prefixes.Add(ConfigPrefix);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    requested.Add(context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out var file) ? 200 : 404;
                    context.Response.OutputStream.Write(file ?? new byte[0], 0, file?.Length ?? 0);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        private static string Sha256(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

        [Fact]
        public void TriggerUpdateFetchesTheClientConfigAndRefusesItUnsigned()
        {
            var requested = new BlockingCollection<string>();
            var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<WebAppConfig>\n  <Groups />\n</WebAppConfig>\n");
            // Both downloaders (the primary and the legacy fallback) ask for the config.
            using (Serve(new Dictionary<string, byte[]> { ["/enm/vantage30/service/appconfig/baiying.xml"] = xml }, requested))
            {
                Assert.Equal(498, Send("Vantage.UpdateUI", "TriggerUpdate").ErrorCode);
                // The request as the shell sends it.
                var shell = Request.FromJson(new Invocation<string, string, string>("Vantage.UpdateUI", "TriggerUpdate", "Baiying").ToJson());
                shell.CancelEventHandle = new ManualResetEvent(false);
                Assert.Equal("Can not get the WebApp's latest subscription.", Addin.HandleRequest(shell, null).ErrorDesc);
                Assert.True(requested.TryTake(out var path, 1000));
                Assert.Equal("/enm/vantage30/service/appconfig/baiying.xml", path);
            }
        }

        [Fact]
        public void SubscriptionPastItsCheckIsChosenAndDownloadedHashCheckedAndTheAppIsDroppedAtItsCheck()
        {
            // 011 only hashes and links the package (the shell reads it); its manifest is unsigned.
            var package = Encoding.UTF8.GetBytes("home 1.1.0");
            var manifest = Encoding.UTF8.GetBytes($"<App name=\"home\" version=\"1.1.0\" fileName=\"wui-home.zip\" hash=\"{Sha256(package)}\" />");
            var apps = "/enm/vantage30/packages/apps/baiying/home-app-1.1.0";
            var files = new Dictionary<string, byte[]> { [apps + ".zip"] = package, [apps + ".xml"] = manifest };
            // What GetAppComponents hands on once the subscription passes its signature check: the parsed document. The
            // rollout of 1.2.0 has not reached this device (0 percent), so 1.1.0 is chosen.
            var subscription = WebAppConfig.FromXml("<WebAppConfig><DeployZone name=\"all\"><Apps level=\"0\">" +
                $"<App name=\"home\" version=\"1.1.0\" fileName=\"wui-home.zip\" hash=\"{Sha256(package)}\" manifestHash=\"{Sha256(manifest)}\" />" +
                "<App name=\"home\" version=\"1.2.0\" percent=\"0\" fileName=\"wui-home.zip\" hash=\"00\" manifestHash=\"00\" /></Apps></DeployZone></WebAppConfig>");
            var app = subscription.GetValidSubscription("baiying", null).Single();
            Assert.Equal("1.1.0", app.Version);

            var requested = new BlockingCollection<string>();
            using (Serve(files, requested))
            {
                Assert.False(AppDownloader.DownloadApp("baiying", app));
            }

            // Both files passed their hash checks. The app's check, inline in DownloadApp, then drops it and its version
            // folder: it looks the app up by its path lower-cased, which Linux's file names miss, before it would check
            // the unsigned manifest's signature.
            Assert.Equal(files.Keys, requested);
            var client = Path.Combine(UpdateManager.AppsLocation, "baiying");
            Assert.False(Directory.Exists(Path.Combine(client, "Packages", "home", "1.1.0")));
            UpdateManager.UpdateVersionFile("baiying");
            Assert.Equal("{}", File.ReadAllText(Path.Combine(client, "ui-Versions.json")));
            var latest = Addin.HandleRequest(new Request { Contract = "Vantage.UpdateUI", Command = "GetLatestFolder", ClientId = "Baiying" }, null);
            Assert.Equal(client, latest.Payload);
        }

        [Fact]
        public void ADevicePickedForARolloutStaysPickedAsTheRolloutGrows()
        {
            const string config = "<WebAppConfig><DeployZone name=\"all\"><Apps level=\"0\">" +
                "<App name=\"home\" version=\"2.0.0\" percent=\"{0}\" fileName=\"wui-home.zip\" hash=\"00\" manifestHash=\"00\" /></Apps></DeployZone></WebAppConfig>";
            var cache = Path.Combine(Root, "ProgramData", "Evritra", "Vantage", "SystemData", "UICacheConfig", "rollout", "ChoiceCache.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            Assert.Equal("2.0.0", WebAppConfig.FromXml(string.Format(config, 100)).GetValidSubscription("rollout", null).Single().Version);
            // The device's pick as recorded when the rollout stood at 20 percent; it now grows to 21.
            var choices = JObject.Parse(File.ReadAllText(cache));
            choices["home"].Values<JProperty>().Single().Value["Percent"] = 20;
            File.WriteAllText(cache, choices.ToString());

            Assert.Equal("2.0.0", WebAppConfig.FromXml(string.Format(config, 21)).GetValidSubscription("rollout", null).Single().Version);
        }

        [Fact]
        public void AppsOfEveryZoneThatAppliesAreChosen()
        {
            var subscription = WebAppConfig.FromXml("<WebAppConfig>" +
                "<DeployZone name=\"all\"><Apps level=\"0\"><App name=\"home\" version=\"1.1.0\" fileName=\"wui-home.zip\" hash=\"00\" manifestHash=\"00\" /></Apps></DeployZone>" +
                "<DeployZone name=\"more\"><Apps level=\"0\"><App name=\"settings\" version=\"2.0.0\" fileName=\"wui-settings.zip\" hash=\"00\" manifestHash=\"00\" /></Apps></DeployZone>" +
                "</WebAppConfig>");

            var apps = subscription.GetValidSubscription("zones", null);

            Assert.Equal(new[] { "home 1.1.0", "settings 2.0.0" }, apps.Select(app => app.Name + " " + app.Version).OrderBy(app => app));
        }

        [Fact]
        public void PowerSourceChangeAndResumeAreFiredToTheEventHub()
        {
            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.PowerSettingChange });
            Assert.NotNull(WaitFor("PowerStatusChangeEvent", TimeSpan.FromSeconds(10)));

            Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.SystemResume });
            Assert.Equal(PowerTrigger.SystemResume, PowerEventArgs.FromJson(WaitFor("SystemResumeEvent", TimeSpan.FromSeconds(10)).EventArgs).Trigger);
        }

        [Fact]
        public void SelfSelectionUpdatedIsReadBackAndFired()
        {
            Send("CustomerInfo.SelfSelect", "Update-Config", "{\"segment\":\"SMB\",\"smbRole\":\"Owner\",\"customtags\":\"t1\"}");

            Assert.Equal("SMB", (string)JObject.Parse(Send("CustomerInfo.SelfSelect", "Get-Config").Payload)["segment"]);
            Assert.Equal("Owner", (string)JObject.Parse(WaitFor("SelfSelectChanged", TimeSpan.FromSeconds(10)).EventArgs)["smbRole"]);
        }

        [Fact]
        public void BiosFunctionsAreThoseTheFirmwareListsSettingsFor()
        {
            var functions = JObject.Parse(Send("Vantage.CoreBiosAssistant", "Get-SupportFunction").Payload);

            Assert.True((bool)functions["secureWipe"]);
            Assert.True((bool)functions["logoDIY"]);
            Assert.False((bool)functions["interruptMenu"]);
        }

        [Fact]
        public void ProgramInstalledUnderTheUninstallKeyIsFiredAsWin32AppDeploymentEvent()
        {
            var app = UninstallKey + @"\CoreTestApp" + Guid.NewGuid().ToString("N");
            Thread.Sleep(1000);
            Registry.LocalMachine.CreateSubKey(app).SetValue("DisplayName", "Core Test App");

            Assert.NotNull(WaitFor("System.Win32AppDeploymentEvent", TimeSpan.FromSeconds(10)));
            Registry.LocalMachine.DeleteSubKeyTree(app);
        }

        [Fact]
        public void IdleUninstallKeysFireNothingAndKeepTheThreads()
        {
            Thread.Sleep(3000);
            while (Fired.TryTake(out _))
            {
            }

            var threads = System.Diagnostics.Process.GetCurrentProcess().Threads.Count;
            Assert.Null(WaitFor("System.Win32AppDeploymentEvent", TimeSpan.FromSeconds(10)));
            Assert.InRange(System.Diagnostics.Process.GetCurrentProcess().Threads.Count, 0, threads + 3);
        }

        [Fact]
        public void UnknownCommandAndMissingWlanServiceAreErrors()
        {
            Assert.Equal(404, Send("Vantage.Components", "Foo").ErrorCode);
            Assert.Equal(1062, Send("System.Utilities.CoreWlan", "Get-WlanBSSList").ErrorCode);
        }
    }
}
