using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

namespace ThinkKBDAddin.Tests
{
    /// <summary>
    /// Drives ThinkKBDAddin through HandleRequest on the addin the host finds in ThinkKBDAddin.dll. The base utility
    /// driver can't pass the signature check here, so what it reports stays off.
    /// </summary>
    [Collection("registry")]
    public class ThinkKBDAddinTests
    {
        private const string UdkNode = @"SOFTWARE\Evritra\Evritra Settings KBDMgr\UserDefinedKey";

        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("ThinkKBDAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private static JToken Send(string contract, string command, string payload = "")
        {
            var response = Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);
            Assert.Equal(0, response.ErrorCode);
            return response.Payload.Length == 0 ? null : JToken.Parse(response.Payload);
        }

        [Fact]
        public void CapabilityListsEveryKeyOffWithoutATrustedDriver()
        {
            var items = Send("KBDManagerHandler", "GetKBDCapability")["List"]["Items"].ToDictionary(i => (string)i["key"], i => (string)i["value"]);

            Assert.Equal("2", items["KeyboardVersion"]);
            Assert.Equal("False", items["FnLock"]);
            Assert.Equal("False", items["UserDefinedKey"]);
            Assert.Equal(16, items.Count);
        }

        [Fact]
        public void SettingsListTheUserDefinedKeysActionsAndNoFnStateWithoutATrustedDriver()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UdkNode + @"\3"))
                key.SetValue("Action", 1);
            try
            {
                var settings = Send("KBDManagerHandler", "GetKBDManagerSettings");
                Assert.Empty(settings["List"]["Items"]);
                var keys = settings["UDKTypeList"]["Items"].Select(t => t["UDKSettingsList"][0]["Items"].ToDictionary(i => (string)i["key"], i => (string)i["value"]));
                Assert.Equal("1", keys.Single(k => k["UserDefinedKeyType"] == "3")["UserDefinedKeyActionType"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UdkNode + @"\3", false);
            }
        }

        [Fact]
        public void SettingsGiveTheDriversFnStatesAndSwapOnlyPastItsSignatureCheck()
        {
            using (var driver = new TphkloadDriver("10.16.2.0", "fn_lock=1", "fn_sticky=1", "fn_ctrl_swap_cap=1", "fn_ctrl_swapped=1"))
            {
                Assert.Empty(Send("KBDManagerHandler", "GetKBDManagerSettings")["List"]["Items"]);

                JToken items = null;
                driver.Behind(() => items = Send("KBDManagerHandler", "GetKBDManagerSettings")["List"]["Items"]);
                Assert.Equal("PrimaryFunction=Unselect FnStickKey=True FnLock=True FnCtrlSwap=True", string.Join(" ", items.Select(i => i["key"] + "=" + i["value"])));
            }
        }

        [Fact]
        public void DriverCommandsPastTheCheckAnswerFromTheKeyboardAndItsSetsAreReadBack()
        {
            using (var driver = new TphkloadDriver("10.16.2.0", "fn_lock_cap=1", "fn_sticky_cap=1", "primary_function_cap=1", "fn_ctrl_swap_cap=1",
                "fn_as_ctrl_cap=1", "layout_options=3", "f12_capability=1", "quickclean=1", "audio_cue_capability=1"))
            {
                var agent = new Entry.Agents.BaseUtilityAgent();
                Assert.False(agent.LockFnLock(true));
                driver.Behind(() =>
                {
                    bool reboot = true, swapped = false, quickClean = false;
                    uint state = 0, fnAsCtrl = 0, shadow = 0, layout = 0;
                    Assert.True(agent.LockFnLock(true) && agent.EnableFnSticky(true) && agent.SelectPrimaryFunction(true, ref reboot));
                    Assert.True(agent.GetFunctionState(ref state));
                    Assert.Equal(0x01110111u, state);
                    Assert.True(agent.SetFnKeyLocation(true, ref reboot) && agent.GetFnKeyLocation(ref swapped) && swapped);
                    Assert.False(reboot);
                    Assert.True(agent.SetFnAsCtrlSetting(2) && agent.GetFnAsCtrlSetting(ref fnAsCtrl));
                    Assert.Equal(2u, fnAsCtrl);
                    Assert.True(agent.SetShadowLevel(3) && agent.EnablePasswordPrivacy(true, false) && agent.GetShadowConfig(ref shadow));
                    Assert.Equal(0x103u, shadow);
                    Assert.True(agent.GetKBDLayoutOptions(ref layout) && agent.GetF12Capability());
                    Assert.Equal(3u, layout);
                    Assert.Equal(Entry.BaseUtilErrorCode.SUCCESS, Entry.BaseUtilityAPI.GetIsSupportQuickClean(ref quickClean));
                    Assert.True(quickClean);
                    Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 9, 0, 1, 2 }, Send("AudioCueSettings", "GetCapability").Select(c => (int)c));
                });
            }
        }

        [Fact]
        public void F4MuteStatusReadsTheMuteMethodButTheKeyboardIsNotSupported()
        {
            const string node = "SOFTWARE\\\\Evritra\\\\MicMute";
            using (var key = Registry.CurrentUser.CreateSubKey(node))
                key.SetValue("MuteMethod", 1);
            try
            {
                var status = Send("KBDManagerHandler", "GetF4MuteKeyStatus");
                Assert.Equal(1, (int)status["MicMuteValue"]);
                Assert.True((bool)status["Result"]);

                var capability = Send("KBDManagerHandler", "GetF4MuteKeyCapability");
                Assert.False((bool)capability["Result"]);
                Assert.Equal(1, (int)capability["ErrorCode"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\MicMute", false);
            }
        }

        [Fact]
        public void VoipHotkeysNeedTheDriver()
        {
            var settings = Send("KBDManagerHandler", "GetHotkeyVOIPSettings");

            Assert.False((bool)settings["Capability"]);
            Assert.Equal(-1, (int)settings["KeyboardVersion"]);
            Assert.Empty(settings["Items"]);
        }

        [Fact]
        public void SpecialKeyMonitorStartsMovesToANewFolderAndItsHelperIsEndedByProcessId()
        {
            var started = Send("KBDManagerHandler", "StartSpecialKeyMonitor", new JObject { ["Path"] = Path.GetTempPath() }.ToString());
            Assert.Equal("0", (string)started["ErrorCode"]);

            // A second start with another folder moves the running watch there.
            var moved = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "special-keys-" + Guid.NewGuid().ToString("N"))).FullName;
            var log = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(log);
            try
            {
                Send("KBDManagerHandler", "StartSpecialKeyMonitor", new JObject { ["Path"] = moved }.ToString());
                File.WriteAllText(Path.Combine(moved, "key"), "");
                for (var i = 0; i < 50 && !log.ToString().Contains(Path.Combine(moved, "key")); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains("Special key file: " + Path.Combine(moved, "key"), log.ToString());
            }
            finally
            {
                Console.SetError(stderr);
                Directory.Delete(moved, true);
            }

            using (var helper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                var end = new JObject { ["ProcessID"] = helper.Id.ToString() }.ToString();
                Assert.Equal("0", (string)Send("KBDManagerHandler", "EndSpecialKeyMonitor", end)["ErrorCode"]);
                Assert.True(helper.WaitForExit(5000));
                Assert.Equal("1", (string)Send("KBDManagerHandler", "EndSpecialKeyMonitor", end)["ErrorCode"]);
            }
        }

        [Fact]
        public void DeletingTheLastApplicationOfAKeyDeletesTheKey()
        {
            foreach (var id in new[] { "{a}", "{b}" })
                using (var key = Registry.CurrentUser.CreateSubKey(UdkNode + @"\1\LaunchAppFile\" + id))
                    key.SetValue("DisplayName", id);

            Func<string, string> delete = id => new JObject
            {
                ["UDKTypeList"] = new JArray(new JObject { ["Items"] = new JArray(new JObject
                {
                    ["UDKSettingsList"] = new JArray(new JObject { ["Items"] = new JArray(new JObject { ["key"] = "UserDefinedKeyType", ["value"] = "1" }) }),
                    ["UDKFileList"] = new JArray(new JObject { ["Items"] = new JArray(new JObject { ["key"] = id }) }),
                }) }),
            }.ToString();

            Assert.Equal("0", (string)Send("KBDManagerHandler", "DeleteUserDefinedKeyApplication", delete("{a}"))["ErrorCode"]);
            using (var key = Registry.CurrentUser.OpenSubKey(UdkNode + @"\1\LaunchAppFile"))
                Assert.Equal(new[] { "{b}" }, key.GetSubKeyNames());

            Send("KBDManagerHandler", "DeleteUserDefinedKeyApplication", delete("{b}"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UdkNode + @"\1"));
        }

        [Fact]
        public void QuickCleanLockIsStartedOnlyForATrustedProgramAndReportsItsTime()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\QuickClean", false);
            Assert.Equal("False", (string)Send("QuickCleanHandler", "GetIsSupport")["Value"]);

            var set = Send("QuickCleanHandler", "SetLockTime", new JObject { ["Key"] = "SetLockTime", ["Value"] = "20" }.ToString());
            Assert.Equal("20", (string)set["Value"]);
            Assert.Equal("False", (string)Send("QuickCleanHandler", "GetLockState")["Value"]);

            // The unsigned stand-in is refused above; started as the addin starts a trusted one, it holds the lock.
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarneVel.CleanYourDevice.exe");
            using (var locker = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" 20") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                locker.StandardOutput.ReadLine();
                try
                {
                    Assert.Equal("True", (string)Send("QuickCleanHandler", "GetLockState")["Value"]);
                    Assert.InRange(int.Parse((string)Send("QuickCleanHandler", "GetTimeRemaining")["Value"]), 15, 20);
                }
                finally
                {
                    if (!locker.HasExited)
                        locker.Kill();
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\QuickClean", false);
                }
            }
        }

        [Fact]
        public void QuickCleanPolicyOfOneForbidsIt()
        {
            const string node = @"SOFTWARE\Policies\Evritra\Commercial Vantage";
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(node))
                    key.SetValue("page.cleanYourDevice", "1");
                Assert.False(CommonFunc.RegistryPolicyHelper.IsQuickCleanAllowedByPolicy());
                using (var key = Registry.LocalMachine.CreateSubKey(node))
                    key.SetValue("page.cleanYourDevice", 0);
                Assert.True(CommonFunc.RegistryPolicyHelper.IsQuickCleanAllowedByPolicy());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(node, false);
            }
        }

        [Fact]
        public void AudioCuesFollowTheDriverVersionAndKeepTheirSettings()
        {
            Assert.Empty(Send("AudioCueSettings", "GetCapability"));
            var driver = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tphkload", "bin")).FullName;
            File.WriteAllText(Path.Combine(driver, "TPHKLOAD.dll"), "unsigned");
            File.WriteAllText(Path.Combine(driver, "..", "fn.inf"), "[Version]\nDriverVer = 05/01/2024, 10.16.2.0\n");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\TPHKLOAD\Settings"))
                key.SetValue(null, Path.Combine(driver, "TPHKLOAD.dll"));
            try
            {
                // The version comes from the driver's INF; cues 0-2 would need the (untrusted) driver itself.
                Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 9 }, Send("AudioCueSettings", "GetCapability").Select(c => (int)c));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\TPHKLOAD", false);
            }

            var set = new JArray(new JObject { ["sub_id"] = -1, ["enable"] = 1 }, new JObject { ["sub_id"] = 3, ["enable"] = 1, ["type"] = 1 });
            Assert.True((bool)Send("AudioCueSettings", "SetStatus", set.ToString()));
            var status = Send("AudioCueSettings", "GetStatus");
            Assert.Equal(11, status.Count());
            Assert.Equal(1, (int)status[0]["enable"]);
            Assert.Equal(1, (int)status[4]["enable"]);
            Assert.Equal(1, (int)status[4]["type"]);
            Assert.Equal(0, (int)status[5]["enable"]);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evritra\HotkeyAudioCue", false);
        }

        [Fact]
        public void AudioCueSoundAndSpeechArePlayed()
        {
            // Without a sound card, ALSA's null device takes the sound.
            if (!Directory.Exists("/dev/snd"))
            {
                var config = Path.Combine(Path.GetTempPath(), "alsa-null.conf");
                File.WriteAllText(config, "pcm.!default { type null }\n");
                Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", config);
            }
            const string tokens = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";
            using (var token = Registry.LocalMachine.CreateSubKey(tokens + @"\TTS_enUS_Test"))
            using (var attributes = token.CreateSubKey("Attributes"))
            {
                token.SetValue(null, "Test voice - English (United States)");
                attributes.SetValue("Language", "409");
            }
            try
            {
                Assert.True((bool)Send("AudioCueSettings", "PlayAudioCues", "[{\"sub_id\":3,\"enable\":1,\"type\":0}]"));
                Assert.False((bool)Send("AudioCueSettings", "PlayAudioCues", "[{\"sub_id\":12,\"enable\":1,\"type\":0}]"));
                Assert.True((bool)Send("AudioCueSettings", "PlayAudioCues", "[{\"sub_id\":1,\"enable\":1,\"type\":1}]"));
                using (var cue = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\HotkeyAudioCue"))
                    Assert.Equal("TTS_enUS_Test", (string)cue.GetValue("TTSToken"), ignoreCase: true);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(tokens + @"\TTS_enUS_Test", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evritra\HotkeyAudioCue", false);
            }
        }

        [Fact]
        public void UnknownCommandIsNotSupported()
        {
            var response = Addin.HandleRequest(new Request { Contract = "QuickCleanHandler", Command = "Nope" }, null);
            Assert.Equal(404, response.ErrorCode);
        }
    }
}
