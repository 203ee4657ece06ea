using System;
using System.Threading;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.AddinHost
{
    public static class Program
    {
        /// <summary>
        /// GarneVel.AddinHost.exe &lt;Name&gt; &lt;dllPath&gt; &lt;Endpoint&gt; [&lt;SignalId&gt; [&lt;idleSeconds&gt;]]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: GarneVel.AddinHost <Name> <dllPath> <Endpoint> [<SignalId> [<idleSeconds>]]");
                return 1;
            }

            var name = args[0];
            var endpoint = args[2];
            var addin = AddinHost.LoadAddin(name, args[1]);
            if (addin == null)
            {
                Logger.Error($"{args[1]} exports no addin named {name}");
                return 2;
            }

            var host = new AddinHost(addin);
            if (args.Length > 4 && uint.TryParse(args[4], out var idleSeconds) && idleSeconds > 0)
            {
                host.ReportIdleAfter(TimeSpan.FromSeconds(idleSeconds));
            }

            if (!host.Start(endpoint))
            {
                Logger.Error($"endpoint {endpoint} is already served");
                return 3;
            }

            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\VantageAddin" + endpoint))
            {
                ready.Set();
                Logger.Info($"{name} ready on {endpoint}");
                WaitHandle.WaitAny(new[] { host.ExitRequested, ServiceGone(args.Length > 3 ? args[3] : null) });
            }

            host.Stop();
            Logger.Info($"{name} exits");
            // The process ends here even when the addin left a foreground thread running.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Set once the service that started this host has ended (it holds the mutex named by the signal id
        /// while it runs). A host started without a reachable signal waits only for AddinHost.Terminating.
        /// </summary>
        private static WaitHandle ServiceGone(string signalId)
        {
            var gone = new ManualResetEvent(false);
            if (!string.IsNullOrEmpty(signalId) && Mutex.TryOpenExisting("Global\\" + signalId, out var signal))
            {
                new Thread(() =>
                {
                    try
                    {
                        signal.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        // The service ended without releasing it.
                    }

                    gone.Set();
                }) { IsBackground = true }.Start();
            }

            return gone;
        }
    }
}
