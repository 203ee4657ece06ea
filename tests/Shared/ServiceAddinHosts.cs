using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Evritra.VantageService;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.ProcessUtil;
using GarneVel;
using GarneVel.RpcCommon;

namespace ServiceTests.Shared
{
    /// <summary>
    /// An addin host started as the service starts it, made the service's running host for the addin. The host is
    /// started directly: the service refuses the unsigned package and host before starting one, and named events,
    /// through which the host says it is ready, are process-local under Mono; the service's AddinHost is given what
    /// its constructor gives it once the host is ready.
    /// </summary>
    internal static class ServiceAddinHosts
    {
        public static AddinHost Start(string hostExe, string name, string dll, string contract, uint idleSeconds)
        {
            var manifest = new AddinManifest { Name = name, Version = "1.0.0.0", Contracts = new[] { new AddinContract { Name = contract } } };
            SubscriptionManager.UpdateAddinMap(manifest);
            var endpoint = name + "." + Guid.NewGuid().ToString("N");
            var arguments = $"{name} {dll} {endpoint} {ServiceRunningSignal.SignalId} {idleSeconds}";
            var process = new ProcessLauncher().LaunchProcess(hostExe, arguments, false);
            var probe = new Request { Contract = contract, Command = "Probe" }.ToJson();
            for (var i = 0; i < 60 && Response.FromJson(new RpcClient(endpoint).MakeRequest(probe)).ErrorCode == 1722; i++)
            {
                Thread.Sleep(500);
            }

            var host = (AddinHost)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(AddinHost));
            var fsm = new AddinFsm();
            Set(host, "<Name>k__BackingField", manifest.Name);
            Set(host, "<Endpoint>k__BackingField", endpoint);
            Set(host, "_fsm", fsm);
            Set(host, "_process", process);
            Set(host, "_addinUsageCounter", new AddinUsageCounter(10));
            fsm.Terminating += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), host, "NotifyAndKill");
            var hosts = (ConcurrentDictionary<string, AddinHost>)typeof(AddinHostManager)
                .GetField("AddinHostMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            hosts[AddinHostManager.GetUserName(manifest) + "-" + manifest.Name] = host;
            return host;
        }

        /// <summary>
        /// Serves the service endpoint as the service does, through its dispatcher (one per machine: waits while another
        /// test project serves it); null when it stays taken.
        /// </summary>
        public static RpcServer ServeServiceEndpoint()
        {
            for (var i = 0; i < 240; i++)
            {
                var server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                if (server.Start((string request, out string response, uint pid) =>
                {
                    new MessageDispatcher(new ManualResetEventSlim(false), pid).HandleRequest(request, null, out response);
                    return true;
                }))
                {
                    return server;
                }

                Thread.Sleep(500);
            }

            return null;
        }

        private static void Set(object target, string field, object value)
        {
            typeof(AddinHost).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }
    }
}
