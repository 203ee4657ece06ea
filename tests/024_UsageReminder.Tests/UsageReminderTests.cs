using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsageReminder.Tests
{
    /// <summary>
    /// The usage reminder's calls made as its host would: the service endpoint answers behind its caller check and
    /// forwards SystemManagement.Messaging to the messaging addin, started in an addin host as the service starts it.
    /// Data, toasts, installed apps and the companion app's local state are folders of the test run.
    /// </summary>
    public class UsageReminderTests
    {
        private const string Companion = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ur-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Toasts = Path.Combine(Root, "toasts");

        static UsageReminderTests()
        {
            Environment.SetEnvironmentVariable("ProgramData", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("TOAST_FOLDER", Toasts);
            // The companion app is installed.
            Environment.SetEnvironmentVariable("WINRT_DEVICE_STATE", Path.Combine(Root, "winrt-device-state.json"));
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "winrt-device-state.json"), "{\"packages\":[{\"familyName\":\"" + Companion + "\",\"version\":\"1.0.0.0\"}]}");
            // Setup finds the settings beside the loaded UsageReminder.dll.
            _ = typeof(UsageReminderRequestResponder).Assembly;
            AddinEnvironment.Setup("UsageReminder");
        }

        private static Response Dispatch(string contract, string command, string payload)
        {
            var request = new Request { Contract = contract, Command = command, Payload = payload }.ToJson();
            new MessageDispatcher(new ManualResetEventSlim(false), (uint)System.Diagnostics.Process.GetCurrentProcess().Id).HandleRequest(request, null, out var response);
            return Response.FromJson(response);
        }

        /// <summary>
        /// The toasts shown within the time given, each answered as one left unseen (it times out), so the messaging
        /// addin's queue goes on to the next.
        /// </summary>
        private static string ToastsShown(int seconds)
        {
            var shown = string.Empty;
            var answered = new HashSet<string>();
            for (var i = 0; i < seconds * 10; i++)
            {
                foreach (var toast in Directory.Exists(Toasts) ? Directory.GetFiles(Toasts, "*.xml") : new string[0])
                {
                    var xml = ToastReader.ReadToast(toast);
                    if (xml == null || !answered.Add(toast))
                    {
                        continue;
                    }

                    shown += xml;
                    File.WriteAllText(Path.ChangeExtension(toast, ".dismissed"), "TimedOut");
                }

                Thread.Sleep(100);
            }

            return shown;
        }

        [Fact]
        public void DailyRunsQueueTheirToastsToTheMessagingAddin()
        {
            // The companion app last ran ten days ago.
            Directory.CreateDirectory(Constants.AppLocalState);
            File.WriteAllText(Constants.AppState, "<AppState><DateOfLastRun>" + DateTime.Now.AddDays(-10).ToString(Constants.DateTimeFormat) + "</DateOfLastRun></AppState>");
            using (var state = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Vantage\Addins\EvritraCompanionAppAddin\UsageReminder"))
            {
                state.DeleteValue(Constants.RegistryLastAppLaunchDate, false);
            }

            // One service endpoint per machine: wait while another test project serves it.
            var server = ServiceAddinHosts.ServeServiceEndpoint();

            Assert.NotNull(server);
            Evritra.VantageService.Addin.AddinHost host = null;
            try
            {
                host = ServiceAddinHosts.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarneVel.AddinHost.exe"), "GenericMessagingAddin",
                    typeof(GenericMessagingAddin.Entry.AddinEntry).Assembly.Location, "SystemManagement.Messaging", 0);
                Dispatch("SystemManagement.Messaging", "SetOobeQuietPeriodToastLimitState", "{\"AppId\":\"" + Companion + "\",\"Enabled\":false}");

                new UsageReminderRequestResponder().RespondToDailyEventAsync().Wait();
                new MetricsToastResponder().RespondToDailyEventAsync().Wait();

                var shown = ToastsShown(12);
                Assert.Contains("Help us improve", shown);
                Assert.Contains("See what is new", shown);
                // Device metrics are not offered: no addin here answers MetricPreferences.
                Assert.DoesNotContain("Device metrics", shown);
            }
            finally
            {
                server.Stop();
                if (host?.ProcessId != null)
                {
                    System.Diagnostics.Process.GetProcessById(host.ProcessId.Value).Kill();
                }
            }
        }

        [Fact]
        public void DaysSinceLastLaunchStayFromTheAppStateWhenTheRegistryIsFirstSeenEmpty()
        {
            Directory.CreateDirectory(Constants.AppLocalState);
            File.WriteAllText(Constants.AppState, "<AppState><DateOfLastRun>" + DateTime.Now.AddDays(-10).ToString(Constants.DateTimeFormat) + "</DateOfLastRun></AppState>");
            using (var state = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Vantage\Addins\EvritraCompanionAppAddin\UsageReminder"))
            {
                state.DeleteValue(Constants.RegistryLastAppLaunchDate, false);
            }

            var agent = new Services.AppStateFileAgent(new InformationStack("test"));
            Assert.Equal(10, agent.GetDaysSinceLastAppLaunch());
            Assert.Equal(10, agent.GetDaysSinceLastAppLaunch());
        }

        [Fact]
        public void DeviceRefreshPolicyBlocksTheReminderWhateverValueFollowsIt()
        {
            Directory.CreateDirectory(Constants.AppLocalState);
            const string policyKey = @"SOFTWARE\Policies\Evritra\Companion\UsageReminder";
            using (var policy = Registry.LocalMachine.CreateSubKey(policyKey))
            {
                policy.SetValue(Constants.DeviceRefreshFeatureId, "1");
                policy.SetValue("SomeOtherPolicy", "1");
            }

            try
            {
                Assert.False(new Services.DeviceRefreshAgent(new InformationStack("test")).ShouldRun());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(policyKey);
            }
        }

        [Fact]
        public void SweepstakesPolicyBlocksTheReminderWhateverValueComesBeforeIt()
        {
            // Past every later gate: an authentication plugin newer than 1.2.82 (any assembly of a later file version) and a
            // DravaVel user who has signed in.
            Directory.CreateDirectory(Constants.AppLocalState);
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.EvritraAuthenticationDllPath));
            File.Copy(typeof(JObject).Assembly.Location, Constants.EvritraAuthenticationDllPath, true);
            Directory.CreateDirectory(Constants.DravaVelAppLocalState);
            File.WriteAllText(Constants.DravaVelUserSettingspath, "<UserSettings><Behaviors><DateFirstSignin>2024-01-01</DateFirstSignin></Behaviors></UserSettings>");
            const string policyKey = @"SOFTWARE\Policies\Evritra\Companion\UsageReminder";
            using (var policy = Registry.LocalMachine.CreateSubKey(policyKey))
            {
                policy.SetValue("SomeOtherPolicy", "1");
                policy.SetValue(Constants.EvritraSweepstakesFeatureId, "1");
            }

            try
            {
                Assert.False(new Services.EvritraSweepstakesAgent(new InformationStack("test")).ShouldRun());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(policyKey);
                Directory.Delete(Constants.DravaVelAppLocalState, true);
                File.Delete(Constants.EvritraAuthenticationDllPath);
            }
        }

        [Fact]
        public void AgreeOnTheMetricsToastTurnsMetricsOn()
        {
            var click = new JObject { ["NotificationID"] = MetricsToastResponder.VantageMetricsToastMsgId, ["NotificationArguments"] = "plugin=EvritraCompanionAppPlugin&choice=agree", ["PluginName"] = "EvritraCompanionAppPlugin" };
            new NotificationResponderAgent().HandleNotificationAsync(new Event { EventArgs = click.ToString() }).Wait();

            using (var metrics = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\Metrics"))
            {
                Assert.Equal("1", metrics.GetValue("com.evritra.companion"));
            }

            Assert.Throws<AggregateException>(() => new NotificationResponderAgent().HandleNotificationAsync(new Event()).Wait());
        }
    }
}
