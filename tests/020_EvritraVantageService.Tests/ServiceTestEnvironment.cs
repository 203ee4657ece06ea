using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evritra.VantageService;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.RpcCommon;
using Xunit;

// One service endpoint and one set of service singletons per machine: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceParts.Tests
{
    /// <summary>
    /// The service keeps its data under ProgramData (a folder of the test run) and answers on its endpoint behind
    /// the caller check, as it does once a caller is trusted.
    /// </summary>
    public static class ServiceTestEnvironment
    {
        public const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        public static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "svc-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        static ServiceTestEnvironment()
        {
            Directory.CreateDirectory(ProgramData);
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
        }

        private static readonly Lazy<bool> Pump = new Lazy<bool>(() =>
        {
            Evritra.VantageService.EventPump.EventPump.Instance.Start();
            Evritra.VantageService.EventPump.EventPump.Instance.EventRegistered();
            return true;
        });

        public static void Init()
        {
        }

        /// <summary>
        /// The event pump runs (it is started once per process, as the service starts it once).
        /// </summary>
        public static void StartEventPump()
        {
            _ = Pump.Value;
        }

        /// <summary>
        /// The service endpoint answering every caller through the dispatcher, until disposed.
        /// </summary>
        public static IDisposable ServeEndpointBehindTrust()
        {
            var server = new RpcServer(ServiceEndpoint);
            Assert.True(server.Start((string request, out string response, uint pid) =>
            {
                new MessageDispatcher(new ManualResetEventSlim(false), pid).HandleRequest(request, null, out response);
                return true;
            }));
            return new Evritra.VantageService.Utilities.DisposeAction(server.Stop);
        }

        /// <summary>
        /// A request through the dispatcher, as a trusted caller's: allowedAddins is its licence's addin list, if it has one.
        /// </summary>
        public static Response Dispatch(string contract, string command, string payload = null, uint pid = 0,
            HashSet<string> allowedAddins = null)
        {
            var request = new Request { Contract = contract, Command = command, Payload = payload }.ToJson();
            new MessageDispatcher(new ManualResetEventSlim(false), pid == 0 ? (uint)System.Diagnostics.Process.GetCurrentProcess().Id : pid)
                .HandleRequest(request, allowedAddins, out var response);
            return Response.FromJson(response);
        }
    }
}
