using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Xunit;

namespace Foundation.Tests
{
    [Export(typeof(IAddin))]
    public class RecordingAddin : AddinBase
    {
        public static readonly List<string> Calls = new List<string>();

        public override string Name => "RecordingAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            progressCallback(new Response { Type = ResponseType.Stage, Payload = "started " + req.Command });
            var cancelled = req.CancelEventHandle.WaitOne(req.Command == "Wait" ? 6000 : 0);
            return new Response { Payload = req.Command + (cancelled ? " cancelled" : " done") };
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs) => Calls.Add("session " + eventArgs.Trigger);

        public override void OnCustomEvents(Event e) => Calls.Add("custom " + e.Name);

        public override void OnExiting() => Calls.Add("exiting");
    }

    public class AddinHostTests
    {
        private static readonly string Dll = typeof(RecordingAddin).Assembly.Location;

        [Fact]
        public void HostFindsTheExportedAddinAndServesItsEndpoint()
        {
            var host = new GarneVel.AddinHost.AddinHost(GarneVel.AddinHost.AddinHost.LoadAddin("RecordingAddin", Dll));
            var endpoint = "host." + Guid.NewGuid().ToString("N");
            Assert.True(host.Start(endpoint));
            try
            {
                var progress = new List<string>();
                var reply = Response.FromJson(new RpcClient(endpoint).MakeRequest(
                    new Request { Contract = "Any", Command = "Run" }.ToJson(),
                    p => { progress.Add(Response.FromJson(p).Payload); return RpcCallbackResult.Success; }));

                Assert.Equal("Run done", reply.Payload);
                Assert.Equal(new[] { "started Run" }, progress);
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void CallerThatCancelsSetsTheRequestsCancelHandle()
        {
            var host = new GarneVel.AddinHost.AddinHost(GarneVel.AddinHost.AddinHost.LoadAddin("RecordingAddin", Dll));
            var endpoint = "host." + Guid.NewGuid().ToString("N");
            Assert.True(host.Start(endpoint));
            try
            {
                var reply = Response.FromJson(new RpcClient(endpoint).MakeRequest(
                    new Request { Contract = "Any", Command = "Wait" }.ToJson(),
                    p => RpcCallbackResult.Success,
                    () => RpcCallbackResult.CancellationPending));

                Assert.Equal("Wait cancelled", reply.Payload);
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void EventHubRequestsReachTheOnMethodsAndTerminatingEndsTheHost()
        {
            var host = new GarneVel.AddinHost.AddinHost(GarneVel.AddinHost.AddinHost.LoadAddin("RecordingAddin", Dll));
            RecordingAddin.Calls.Clear();
            var session = new Event { Name = "SessionChangeEvent", EventArgs = new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionUnlock }.ToJson() };
            host.Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = session.ToJson() });
            host.Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = new Event { Name = "SomethingHappened" }.ToJson() });
            host.Handle(new Request { Contract = "AddinHost.Terminating" });

            Assert.Equal(new[] { "session " + SessionChangeTrigger.SessionUnlock, "custom SomethingHappened", "exiting" }, RecordingAddin.Calls);
            Assert.True(host.ExitRequested.WaitOne(0));
        }
    }
}
