using System;
using System.Collections.Concurrent;
using System.IO;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.RpcCommon;
using Xunit;
using Host = GarneVel.AddinHost.AddinHost;

namespace SmartDisplayAddin.Tests
{
    /// <summary>
    /// The service endpoint as the addins reach it: SystemManagement.WiFiSecurity goes to the Wi-Fi security addin as its
    /// host hands it on; other contracts are not served (404). The Wi-Fi security SDK's networks are the file written here.
    /// </summary>
    public class ServiceRouter : IDisposable
    {
        private readonly RpcServer _server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        public readonly Host WiFiSecurity;

        public readonly ConcurrentQueue<Request> NotServed = new ConcurrentQueue<Request>();

        public ServiceRouter()
        {
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Evritra"));
            ConnectTo("HomeNet");
            WiFiSecurity = new Host(Host.LoadAddin("RenveVel", typeof(RenveVel.Entry.AddinEntry).Assembly.Location));
            Assert.True(_server.Start(Route));
        }

        public void ConnectTo(string ssid)
        {
            File.WriteAllText(WiFiNetworks.StateFile,
                "{\"interface\":\"6B1E2F3A-0C4D-4E5F-8A9B-1C2D3E4F5A6B\",\"connected\":\"" + ssid + "\",\"networks\":[" +
                "{\"ssid\":\"HomeNet\",\"explanations\":[]}," +
                "{\"ssid\":\"CafeFree\",\"explanations\":[\"OpenSecurityProtocol\",\"CaptivePortal\"]}," +
                "{\"ssid\":\"FreeAirport\",\"explanations\":[\"EvilTwin\"]}]}");
        }

        public Response Send(string command, string payload = null) =>
            WiFiSecurity.Handle(new Request { Contract = "SystemManagement.WiFiSecurity", Command = command, Payload = payload });

        public void Dispose()
        {
            _server.Stop();
        }

        private bool Route(string json, out string response, uint callerPid)
        {
            var request = Request.FromJson(json);
            if (request.Contract != "SystemManagement.WiFiSecurity")
            {
                NotServed.Enqueue(request);
            }

            var reply = request.Contract == "SystemManagement.WiFiSecurity"
                ? WiFiSecurity.Handle(request)
                : new Response { ErrorCode = 404, ErrorDesc = request.Contract + " is not served" };
            response = reply.ToJson();
            return true;
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceRouter>
    {
    }
}
