using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GarneVel;
using GarneVel.RpcCommon;
using Xunit;

namespace Foundation.Tests
{
    public class RpcTests
    {
        [Fact]
        public void RequestGetsReplyWithProgressAndTheCallerPid()
        {
            var endpoint = "test." + Guid.NewGuid().ToString("N");
            var server = new RpcServer(endpoint);
            var answers = new List<RpcCallbackResult>();
            Assert.True(server.Start((string request, out string response, uint pid) =>
            {
                answers.Add(RpcServer.ReportProgress("half of " + request));
                answers.Add(RpcServer.MakeHeartBeat());
                response = "done " + pid;
                return true;
            }));
            try
            {
                var progress = new List<string>();
                var reply = new RpcClient(endpoint).MakeRequest("work", p =>
                {
                    progress.Add(p);
                    return RpcCallbackResult.Success;
                }, () => RpcCallbackResult.CancellationPending);

                Assert.Equal("done " + Process.GetCurrentProcess().Id, reply);
                Assert.Equal(new[] { "half of work" }, progress);
                Assert.Equal(RpcCallbackResult.Success + "," + RpcCallbackResult.CancellationPending, string.Join(",", answers));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StoppedServerTakesNoCallerOfTheNextServerOnItsEndpoint()
        {
            var endpoint = "test." + Guid.NewGuid().ToString("N");
            var release = new ManualResetEvent(false);
            var entered = new ManualResetEvent(false);
            var stopped = new RpcServer(endpoint);
            Assert.True(stopped.Start((string request, out string response, uint pid) =>
            {
                if (request == "hold")
                {
                    entered.Set();
                    release.WaitOne();
                }

                response = "stopped";
                return true;
            }));
            // A caller still being served keeps the endpoint's socket open.
            var held = new Thread(() => new RpcClient(endpoint).MakeRequest("hold"));
            held.Start();
            Assert.True(entered.WaitOne(5000));
            stopped.Stop();

            var next = new RpcServer(endpoint);
            Assert.True(next.Start((string request, out string response, uint pid) =>
            {
                response = "next";
                return true;
            }));
            try
            {
                for (var i = 0; i < 20; i++)
                {
                    Assert.Equal("next", new RpcClient(endpoint).MakeRequest("work"));
                }
            }
            finally
            {
                release.Set();
                held.Join();
                next.Stop();
            }
        }

        [Fact]
        public void UnservedEndpointAnswersServerUnavailable()
        {
            var reply = new RpcClient("test.nobody." + Guid.NewGuid().ToString("N")).MakeRequest("{}");
            Assert.Contains("\"errorcode\":1722", reply);
        }
    }
}
