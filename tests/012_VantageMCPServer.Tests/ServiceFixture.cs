using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.VantageService;
using Evritra.VantageService.Addin;
using GarneVel.RpcCommon;
using ServiceTests.Shared;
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

        private readonly AddinHost _keyboardHost;

        private readonly RpcServer _service = new RpcServer(Endpoint);

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            _keyboardHost = ServiceAddinHosts.Start(Root + "/lib/GarneVel.AddinHost/bin/Debug/GarneVel.AddinHost.exe", "ThinkKeyboardAddin",
                Root + "/022_ThinkKeyboardAddin/bin/Debug/ThinkKeyboardAddin.dll", "SystemManagement.Keyboard", 0);
            Assert.True(_service.Start(Dispatch));
        }

        public void Dispose()
        {
            _service.Stop();
            Process.GetProcessById(_keyboardHost.ProcessId.Value).Kill();
        }

        private static bool Dispatch(string request, out string response, uint callerPid)
        {
            new MessageDispatcher(new ManualResetEventSlim(false), callerPid).HandleRequest(request, null, out response);
            return true;
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
