using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using GarneVel.Addin;
using ServiceTests.Shared;
using Xunit;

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

                string events = null;
                for (var i = 0; i < 40 && events != "TestHappened"; i++)
                {
                    Thread.Sleep(250);
                    events = ServiceTestEnvironment.Dispatch("Test.Events", "Get-Events").Payload;
                }

                Assert.Equal("TestHappened", events);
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
