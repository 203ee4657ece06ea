using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.VantageService;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel.RpcCommon;
using GarneVel;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceParts.Tests
{
    /// <summary>
    /// The service (020): its start, and behind the caller check its built-in contracts.
    /// </summary>
    public class ServiceTests
    {
        public ServiceTests()
        {
            ServiceTestEnvironment.Init();
        }

        [Fact]
        public void ServiceStartsRefusesAnUntrustedCallerAndStopsOnCtrlC()
        {
            var exe = Path.Combine(ServiceTestEnvironment.BinFolder, "Evritra.VantageService.Console.exe");
            // The console handles Ctrl+C on a terminal: the service runs on one (script gives it a pseudo-terminal).
            var start = new ProcessStartInfo("script", $"-qec \"exec mono '{exe}'\" /dev/null") { UseShellExecute = false };
            start.EnvironmentVariables["ProgramData"] = Path.Combine(ServiceTestEnvironment.ProgramData, "service");
            using (var terminal = Process.Start(start))
            {
                try
                {
                    var request = new Request { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = "{\"var\":\"Os\"}" }.ToJson();
                    Response reply = null;
                    for (var i = 0; i < 60 && (reply == null || reply.ErrorCode == 1722); i++)
                    {
                        System.Threading.Thread.Sleep(500);
                        reply = Response.FromJson(new RpcClient(ServiceTestEnvironment.ServiceEndpoint).MakeRequest(request));
                    }

                    Assert.Equal(403, reply.ErrorCode);
                    Assert.Equal("Service do not trust the connecting Client", reply.ErrorDesc);

                    var service = File.ReadAllText($"/proc/{terminal.Id}/task/{terminal.Id}/children").Trim();
                    Process.Start("kill", "-INT " + service).WaitForExit();
                    Assert.True(terminal.WaitForExit(15000));
                    Assert.Equal(1722, Response.FromJson(new RpcClient(ServiceTestEnvironment.ServiceEndpoint).MakeRequest(request)).ErrorCode);
                }
                finally
                {
                    if (!terminal.HasExited)
                    {
                        Process.Start("pkill", "-P " + terminal.Id).WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void DeviceFilterCalcEvaluatesTheFilterAgainstThisMachine()
        {
            var os = ServiceTestEnvironment.Dispatch("Utilities.DeviceFilter", "calc", "{\"var\":\"Os\"}");
            var matches = ServiceTestEnvironment.Dispatch("Utilities.DeviceFilter", "calc",
                "{\"==\":[{\"var\":\"ProcessorArchitecture\"},\"" + Device.Processor.ProcessorArchitecture + "\"]}");
            var groups = ServiceTestEnvironment.Dispatch("Utilities.DeviceFilter", "calc", "{\"var\":\"HypothesisGroups\"}");

            Assert.Equal(Device.Os.OsName, (string)JObject.Parse(os.Payload)["result"]);
            Assert.True((bool)JObject.Parse(matches.Payload)["result"]);
            Assert.Equal(JTokenType.Object, JObject.Parse(groups.Payload)["result"].Type);
        }

        [Fact]
        public void DeviceInfoAnswersThisMachinesFacts()
        {
            var reply = JObject.Parse(ServiceTestEnvironment.Dispatch("VantageService.DeviceInfo", "Get-DeviceInfo").Payload);

            Assert.Equal(Device.Processor.ProcessorArchitecture, (string)reply["cpu"]["type"]);
            Assert.Equal(Device.Smbios.Manufacturer, (string)reply["bios"]["manufacturer"]);
            Assert.Equal(Device.Os.OsName, (string)reply["os"]["name"]);
        }

        [Fact]
        public void DependencyAttachDetachAndIsReady()
        {
            using (var client = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    ServiceTestEnvironment.Dispatch("Dependency", "Attach", pid: (uint)client.Id);
                    Assert.False(VantageClientHelper.AllClientsExited());
                    ServiceTestEnvironment.Dispatch("Dependency", "Detach", pid: (uint)client.Id);
                    Assert.True(VantageClientHelper.AllClientsExited());
                    Assert.True((bool)JObject.Parse(ServiceTestEnvironment.Dispatch("Dependency", "Is-Ready").Payload)["isReady"]);
                }
                finally
                {
                    client.Kill();
                }
            }
        }

        [Fact]
        public void UnknownContractsAndCommandsAreRefusedByTheirHandlers()
        {
            Assert.Equal(404, ServiceTestEnvironment.Dispatch("No.Such.Contract", "Do").ErrorCode);
            Assert.Equal(404, ServiceTestEnvironment.Dispatch("Utilities.DeviceFilter", "eval", "{}").ErrorCode);
            Assert.Equal(404, ServiceTestEnvironment.Dispatch("Dependency", "Reboot").ErrorCode);
            // A process that is no addin host has no life cycle to report.
            Assert.Equal(404, ServiceTestEnvironment.Dispatch("AddinEnvironment", "SetIdle").ErrorCode);
            Assert.NotEqual(0, ServiceTestEnvironment.Dispatch("Vantage.Telemetry", "LogEvent").ErrorCode);
        }

        [Fact]
        public void WeeklyRandomDaysAreDrawnFromTheWholeSet()
        {
            var source = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(SchedulerEventSource));
            var create = typeof(SchedulerEventSource).GetMethod("CreatWeeklyTrigger", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int, DaysOfWeek, DaysOfTheWeek> draw = (count, days) => ((WeeklyTrigger)create.Invoke(source, new object[]
            {
                new ScheduleTrigger { Type = ScheduleTypes.Weekly, TriggerTime = DateTime.Today, RandomDays = count, DaysOfWeek = days }
            })).DaysOfWeek;

            var monWedFri = DaysOfWeek.Monday | DaysOfWeek.Wednesday | DaysOfWeek.Friday;
            var drawn = Enumerable.Range(0, 60).Select(_ => draw(1, monWedFri)).ToList();
            Assert.All(drawn, d => Assert.Contains(d, new[] { DaysOfTheWeek.Monday, DaysOfTheWeek.Wednesday, DaysOfTheWeek.Friday }));
            Assert.Contains(DaysOfTheWeek.Friday, drawn);
            // Asking for more days than the set holds gives the whole set.
            Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, draw(3, DaysOfWeek.Monday | DaysOfWeek.Friday));
        }
    

        [Fact]
        public void AScheduleSubscriptionIsATaskInTheStoreUntilUnsubscribed()
        {
            var store = Path.Combine(ServiceTestEnvironment.ProgramData, "tasks");
            var tuesday = DateTime.Today.AddDays(7 + ((int)DayOfWeek.Tuesday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(10.5);
            Environment.SetEnvironmentVariable("TASK_STORE", store);
            var schedule = new ScheduleSubArgs { Schedules = new[] { new ScheduleSubscription { TaskName = "TestWeekly", Triggers = new[]
            {
                ScheduleTrigger.CreateWeeklyTrigger(tuesday.ToString("s"), "01:00:00", DaysOfWeek.Monday | DaysOfWeek.Friday)
            } } } };
            var subscription = new EventSubscription { Name = "ScheduleEvent", SubscriptionArgsJson = Newtonsoft.Json.JsonConvert.SerializeObject(schedule) }.ToJson();
            Assert.Equal(0, ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "RegisterEvent", subscription).ErrorCode);

            // The task runs the service's helper with the task name, first on the Friday after the start.
            var file = Path.Combine(store, "Evritra", "Vantage", "Schedule", "TestWeekly.xml");
            var exec = System.Xml.Linq.XDocument.Load(file).Descendants().Single(e => e.Name.LocalName == "Exec");
            Assert.EndsWith("ScheduleEventAction.exe", exec.Elements().First().Value);
            Assert.Equal("TestWeekly", exec.Elements().Last().Value);
            Assert.Equal(tuesday.AddDays(3), SchedulerEventSource.Instance.GetNextRuntime("TestWeekly"));

            Assert.Equal(0, ServiceTestEnvironment.Dispatch("GarneVel.EventHub", "UnRegisterEvent", subscription).ErrorCode);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AListenerGetsTheEventsItSubscribedToAsProgress()
        {
            using (ServiceTestEnvironment.ServeEndpointBehindTrust())
            {
                var client = new RpcClient(ServiceTestEnvironment.ServiceEndpoint);
                var subscription = new Request { Contract = "GarneVel.EventHub", Command = "RegisterEvent", Payload = new EventSubscription { Name = "ListenerNews", NoDelay = true }.ToJson() };
                Assert.Equal(0, Response.FromJson(client.MakeRequest(subscription.ToJson())).ErrorCode);
                ServiceTestEnvironment.StartEventPump();

                string heard = null;
                var listening = System.Threading.Tasks.Task.Run(() => client.MakeRequest(
                    new Request { Contract = "GarneVel.EventHub", Command = "Listen" }.ToJson(),
                    progress =>
                    {
                        heard = Event.FromJson(Response.FromJson(progress).Payload).Name;
                        return RpcCallbackResult.CancellationPending;
                    }));
                for (var i = 0; i < 40 && heard == null; i++)
                {
                    System.Threading.Thread.Sleep(250);
                    Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(new Event { Name = "ListenerNews" });
                }

                Assert.True(listening.Wait(10000));
                Assert.Equal("ListenerNews", heard);
                Assert.Equal(0, Response.FromJson(listening.Result).ErrorCode);
            }
        }
    }
}
