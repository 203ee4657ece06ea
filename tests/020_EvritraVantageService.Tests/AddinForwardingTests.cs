using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evritra.VantageService.Addin;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel.Addin;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.VantageLicense;
using Microsoft.Win32.TaskScheduler;
using ServiceTests.Shared;
using Xunit;
using ReplaceSetting = GarneVel.ConfigService.ConfigService.Entity.VantageServiceCloudConfig.ReplaceSetting;

namespace ServiceParts.Tests
{
    [Export(typeof(IAddin))]
    public class EchoAddin : AddinBase
    {
        private static readonly List<string> Events = new List<string>();

        public override string Name => "EchoAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            lock (Events)
            {
                return new Response { Payload = req.Command == "Get-Events" ? string.Join(",", Events) : "echo " + req.Command + " " + req.Payload };
            }
        }

        public override void OnCustomEvents(Event e)
        {
            lock (Events)
            {
                Events.Add(e.Name);
            }
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            lock (Events)
            {
                Events.Add("ScheduleEvent " + eventArgs.TaskName);
            }
        }
    }

    /// <summary>
    /// A request for an addin's contract and an event an addin subscribed to reach an addin host started as the
    /// service starts it (see ServiceAddinHosts).
    /// </summary>
    public class AddinForwardingTests
    {
        public AddinForwardingTests()
        {
            ServiceTestEnvironment.Init();
        }

        private static AddinHost StartHost(string contract, uint idleSeconds)
        {
            return ServiceAddinHosts.Start(Path.Combine(ServiceTestEnvironment.BinFolder, "GarneVel.AddinHost.exe"), "EchoAddin",
                typeof(EchoAddin).Assembly.Location, contract, idleSeconds);
        }

        private static Process HostProcess(AddinHost host)
        {
            return Process.GetProcessById(host.ProcessId.Value);
        }

        [Fact]
        public void ARequestForAnAddinsContractReachesItsHost()
        {
            var host = StartHost("Test.Echo", 0);
            try
            {
                var reply = ServiceTestEnvironment.Dispatch("Test.Echo", "Ping", "hello");

                Assert.Equal(0, reply.ErrorCode);
                Assert.Equal("echo Ping hello", reply.Payload);
                // The host is known by its process: the addin environment contract finds it.
                Assert.Equal("EchoAddin", AddinHostManager.GetAddinNameByPid((uint)host.ProcessId.Value));
                Assert.Equal("EchoAddin", ServiceTestEnvironment.Dispatch("AddinEnvironment", "RequestKeepAlive", pid: (uint)host.ProcessId.Value).Payload);
            }
            finally
            {
                HostProcess(host).Kill();
            }
        }

        [Fact]
        public void ACallerReachesOnlyTheAddinsItsLicenceLists()
        {
            var host = StartHost("Test.Licence", 0);
            try
            {
                // What a trusted caller's licence gives the dispatcher (ClientLicenseValidator.IsLicenseTrusted): its addins.
                HashSet<string> Licence(string addin) => ClientLicense.FromJson($"{{\"license\":{{\"addins\":[\"{addin}\"]}}}}").License.Addins;

                Assert.Equal(403, ServiceTestEnvironment.Dispatch("Test.Licence", "Ping", "hello", allowedAddins: Licence("OtherAddin")).ErrorCode);
                Assert.Equal("echo Ping hello", ServiceTestEnvironment.Dispatch("Test.Licence", "Ping", "hello", allowedAddins: Licence("EchoAddin")).Payload);
            }
            finally
            {
                HostProcess(host).Kill();
            }
        }

        [Fact]
        public void TheServiceRunsAnAddinInAPerAddinCopyOfTheHostItsArchitectureOrTheCloudRemapChooses()
        {
            // The service's check of its hosts refuses the unsigned host; behind it, what the check records for one that
            // passes (AddinHostValidator.LockAndValidate): the host locked. Only GarneVel.AddinHost.exe, the host map's ARM64
            // entry, is built here.
            var hostExe = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHost.exe";
            var validated = (ConcurrentDictionary<string, FileLocker[]>)typeof(AddinHostValidator)
                .GetField("LockedHosts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            AddinHostValidator.ValidateAndLockAddinHosts();
            Assert.False(validated.ContainsKey(hostExe));
            validated[hostExe] = new[] { new FileLocker(hostExe) };
            var addin = new AddinManifest { Name = "EchoAddin", Version = "1.0.0.0" };
            var dll = typeof(EchoAddin).Assembly.Location;
            var remap = SubscriptionManager.CloudConfig.HostRemap;
            string copy = null;
            try
            {
                // An MSIL addin runs in the x64 host, which has passed no check.
                var refused = Assert.Throws<PlatformNotSupportedException>(() => AddinHostValidator.GetAddinHostPath(dll, addin));
                Assert.Contains("GarneVel.AddinHost.Amd64.exe", refused.Message);

                remap["MSIL"] = new Dictionary<string, ReplaceSetting>
                {
                    ["EchoAddin"] = new ReplaceSetting { MinimumVersion = new Version(1, 0), MaxVersion = new Version(2, 0), Replace = "ARM64" },
                };
                copy = AddinHostValidator.GetAddinHostPath(dll, addin);

                Assert.Equal("GarneVel-(EchoAddin).exe", Path.GetFileName(copy));
                Assert.Equal(File.ReadAllBytes(hostExe), File.ReadAllBytes(copy));
                Assert.Equal(File.ReadAllBytes(hostExe + ".config"), File.ReadAllBytes(copy + ".config"));
            }
            finally
            {
                remap.Remove("MSIL");
                AddinHostValidator.ReleaseAllAddinHosts();
                validated.Clear();
                if (copy != null)
                {
                    File.Delete(copy);
                    File.Delete(copy + ".config");
                }
            }
        }

        [Fact]
        public void AnEventReachesTheSubscribedAddinThroughThePump()
        {
            var host = StartHost("Test.Events", 0);
            try
            {
                var pid = (uint)host.ProcessId.Value;
                var subscription = new EventSubscription { Name = "TestHappened", NoDelay = true }.ToJson();
                Assert.Equal(0, ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "RegisterEvent", subscription, pid).ErrorCode);
                ServiceTestEnvironment.StartEventPump();

                ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "FireEvent", new Event { Name = "TestHappened" }.ToJson());
                ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "FireEvent", new Event { Name = "NobodyListens" }.ToJson());

                Assert.Equal("TestHappened", EventsOf("Test.Events", "TestHappened", 40));
            }
            finally
            {
                HostProcess(host).Kill();
            }
        }

        /// <summary>The events the echo addin of a contract received, asked every 250 ms until they are the expected ones.</summary>
        private static string EventsOf(string contract, string expected, int tries)
        {
            string events = null;
            for (var i = 0; i < tries && events != expected; i++)
            {
                Thread.Sleep(250);
                events = ServiceTestEnvironment.Dispatch(contract, "Get-Events").Payload;
            }

            return events;
        }

        [Fact]
        public void AScheduleTaskRunTellsTheServiceAndTheSubscribedAddinGetsItsScheduleEvent()
        {
            var host = StartHost("Test.Schedule", 0);
            try
            {
                Environment.SetEnvironmentVariable("TASK_STORE", Path.Combine(ServiceTestEnvironment.ProgramData, "tasks"));
                var schedule = new ScheduleSubArgs { Schedules = new[] { new ScheduleSubscription
                {
                    TaskName = "TestDaily", Triggers = new[] { ScheduleTrigger.CreateDailyTrigger(DateTime.Today.AddDays(1).ToString("s")) }
                } } };
                var subscription = new EventSubscription { Name = "ScheduleEvent", SubscriptionArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(schedule) }.ToJson();
                Assert.Equal(0, ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "RegisterEvent", subscription, (uint)host.ProcessId.Value).ErrorCode);
                // The service names the action <ApplicationBase>ScheduleEventAction.exe: its own ApplicationBase ends in a
                // separator, this test domain's does not under Mono, so the service's task helper sets it again here.
                using (var action = new ExecAction(Path.Combine(ServiceTestEnvironment.BinFolder, "ScheduleEventAction.exe"), "TestDaily"))
                {
                    new SchedulerTaskHelper(@"\Evritra\Vantage\Schedule").UpdateActionForTask("TestDaily", action);
                }

                ServiceTestEnvironment.StartEventPump();
                // The silent period after the service's start is over: events of delayed subscriptions go out.
                GarneVel.ConfigService.Silencer.Instance.KickOff();

                // The task's action, ScheduleEventAction.exe beside the service, fires the event through the service.
                string events;
                using (ServiceTestEnvironment.ServeEndpointBehindTrust())
                {
                    var run = Process.Start(new ProcessStartInfo(Path.Combine(ServiceTestEnvironment.BinFolder, "schtasks.exe"), @"/Run /TN ""\Evritra\Vantage\Schedule\TestDaily""") { UseShellExecute = false });
                    Assert.True(run.WaitForExit(15000));
                    Assert.Equal(0, run.ExitCode);
                    events = EventsOf("Test.Schedule", "ScheduleEvent TestDaily", 60);
                }

                Assert.Equal("ScheduleEvent TestDaily", events);
            }
            finally
            {
                HostProcess(host).Kill();
            }
        }

        [Fact]
        public void AnIdleHostIsEndedWhenNoClientIsConnected()
        {
            using (ServiceTestEnvironment.ServeEndpointBehindTrust())
            {
                var host = StartHost("Test.Idle", 1);
                var process = HostProcess(host);
                try
                {
                    // After a second without a request the host tells the service it is idle; with no client
                    // left, the service asks it to end.
                    Assert.True(process.WaitForExit(15000));
                    Assert.False(host.IsAlive);
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }
    }
}
