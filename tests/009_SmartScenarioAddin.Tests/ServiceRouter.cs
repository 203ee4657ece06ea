using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.RpcCommon;
using Xunit;
using Host = GarneVel.AddinHost.AddinHost;

namespace SmartScenarioAddin.Tests
{
    /// <summary>
    /// The service endpoint as the scene addin reaches it: requests for the colour and attention contracts go to their addins
    /// as its host hands them on, fired events are kept, and other contracts are not served (404).
    /// </summary>
    public class ServiceRouter : IDisposable
    {
        private readonly RpcServer _server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        private readonly Dictionary<string, Host> _hosts = new Dictionary<string, Host>();

        public readonly ConcurrentQueue<Event> Fired = new ConcurrentQueue<Event>();


        public ServiceRouter()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            _hosts["Vantage.SmartEngineColorManager"] = new Host(Host.LoadAddin("SmartColorAddin", typeof(SmartColorAddin.Entry.AddinEntry).Assembly.Location));
            _hosts["SmartAttentionResponder"] = new Host(Host.LoadAddin("SmartPanelAddin", typeof(SmartPanelAddin.Entry.AddinEntry).Assembly.Location));
            Assert.True(_server.Start(Route));
        }

        public Host ColorHost => _hosts["Vantage.SmartEngineColorManager"];

        public Response Send(string contract, string command, string payload = null) =>
            _hosts[contract].Handle(new Request { Contract = contract, Command = command, Payload = payload });

        public void Dispose()
        {
            _server.Stop();
        }

        private bool Route(string json, out string response, uint callerPid)
        {
            var request = Request.FromJson(json);
            Response reply;
            if (request.Contract == "GarneVel.EventHub" && request.Command == "FireEvent")
            {
                Fired.Enqueue(Event.FromJson(request.Payload));
                reply = new Response();
            }
            else if (_hosts.TryGetValue(request.Contract, out var host))
            {
                reply = host.Handle(request);
            }
            else
            {
                reply = new Response { ErrorCode = 404, ErrorDesc = request.Contract + " is not served" };
            }

            response = reply.ToJson();
            return true;
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceRouter>
    {
    }
}
