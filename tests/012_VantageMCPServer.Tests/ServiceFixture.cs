using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using GarneVel.RpcCommon;
using Xunit;

namespace VantageMCPServer.Tests
{
    /// <summary>
    /// The service endpoint answered by the service's own dispatcher (020's MessageDispatcher) as the service answers a
    /// caller it trusts, with the keyboard addin's host started as the service starts it. Here the service refuses
    /// both first (no caller and no addin package is signed), so the tests begin behind those checks.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// The repository, where each program runs from its own build output.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private static readonly Assembly Service = typeof(AddinHost).Assembly;

        private readonly Process _keyboardHost;

        private readonly RpcServer _service = new RpcServer(Endpoint);

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            _keyboardHost = StartAddinHost("ThinkKeyboardAddin", "SystemManagement.Keyboard",
                Root + "/022_ThinkKeyboardAddin/bin/Debug/ThinkKeyboardAddin.dll");
            Assert.True(_service.Start(Dispatch));
        }

        public void Dispose()
        {
            _service.Stop();
            _keyboardHost.Kill();
        }

        private static bool Dispatch(string request, out string response, uint callerPid)
        {
            var dispatcherType = Service.GetType("Evritra.VantageService.MessageDispatcher");
            var dispatcher = Activator.CreateInstance(dispatcherType, new ManualResetEventSlim(false), callerPid);
            var arguments = new object[] { request, null, null };
            dispatcherType.GetMethod("HandleRequest").Invoke(dispatcher, arguments);
            response = (string)arguments[2];
            return true;
        }

        /// <summary>
        /// Starts the host with the addin's dll on an endpoint of its own and makes it the service's running host for
        /// the addin, whose manifest names the contract.
        /// </summary>
        private static Process StartAddinHost(string name, string contract, string dll)
        {
            var manifest = new AddinManifest { Name = name, Version = "1.0.0.0", Contracts = new[] { new AddinContract { Name = contract } } };
            SubscriptionManager.UpdateAddinMap(manifest);
            var endpoint = name + "." + Guid.NewGuid().ToString("N");
            var process = Process.Start(new ProcessStartInfo("mono", $"{Root}/lib/GarneVel.AddinHost/bin/Debug/GarneVel.AddinHost.exe {name} {dll} {endpoint}")
            {
                UseShellExecute = false
            });
            var probe = new Request { Contract = contract, Command = "Probe" }.ToJson();
            for (var i = 0; i < 60 && Response.FromJson(new RpcClient(endpoint).MakeRequest(probe)).ErrorCode == 1722; i++)
            {
                Thread.Sleep(500);
            }

            var host = (AddinHost)FormatterServices.GetUninitializedObject(typeof(AddinHost));
            Set(host, "<Name>k__BackingField", name);
            Set(host, "<Endpoint>k__BackingField", endpoint);
            Set(host, "_fsm", Activator.CreateInstance(Service.GetType("Evritra.VantageService.Addin.AddinFsm"), true));
            Set(host, "_process", process);
            Set(host, "_addinUsageCounter", new AddinUsageCounter(10));
            var manager = Service.GetType("Evritra.VantageService.Addin.AddinHostManager");
            var hosts = (ConcurrentDictionary<string, AddinHost>)manager.GetField("AddinHostMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            hosts[manager.GetMethod("GetUserName").Invoke(null, new object[] { manifest }) + "-" + name] = host;
            return process;
        }

        private static void Set(AddinHost host, string field, object value)
        {
            typeof(AddinHost).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, value);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
