using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;

namespace GarneVel.AddinHost
{
    /// <summary>
    /// Holds one addin found through MEF and serves its endpoint: requests go to HandleRequest (progress
    /// replies reach the caller as they come), event hub requests to the addin's On* methods, and
    /// AddinHost.Terminating to OnExiting before the host exits.
    /// </summary>
    public class AddinHost
    {
        private const string EventHubContract = "GarneVel.EventHub";

        private const string EventReceivedCommand = "EventRecieved";

        private const string TerminatingContract = "AddinHost.Terminating";

        private static readonly TimeSpan HeartBeatInterval = TimeSpan.FromSeconds(2);

        private readonly ManualResetEvent _exit = new ManualResetEvent(false);

        private RpcServer _server;

        public AddinHost(IAddin addin)
        {
            Addin = addin;
        }

        public IAddin Addin { get; }

        public WaitHandle ExitRequested => _exit;

        /// <summary>
        /// The addin exported from the dll under the given name (or the only one it exports).
        /// </summary>
        public static IAddin LoadAddin(string name, string dllPath)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            ComposablePartCatalog catalog = new AssemblyCatalog(assembly);
            try
            {
                assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types over a framework this runtime lacks (WPF windows under Mono) don't load: the rest are searched.
                catalog = new TypeCatalog(e.Types.Where(t => t != null));
            }

            AddinEnvironment.Setup(name);
            var container = new CompositionContainer(catalog);
            var addins = container.GetExportedValues<IAddin>().ToList();
            return addins.FirstOrDefault(a => a.Name == name) ?? (addins.Count == 1 ? addins[0] : null);
        }

        public bool Start(string endpoint)
        {
            _server = new RpcServer(endpoint);
            return _server.Start(HandleRpc);
        }

        public void Stop()
        {
            _server?.Stop();
        }

        public Response Handle(Request request)
        {
            if (request.Contract == TerminatingContract)
            {
                Addin.OnExiting();
                _exit.Set();
                return new Response { Type = ResponseType.Final };
            }

            if (request.Contract == EventHubContract && request.Command == EventReceivedCommand)
            {
                DispatchEvent(Event.FromJson(request.Payload));
                return new Response { Type = ResponseType.Final };
            }

            using (var cancel = new ManualResetEvent(false))
            {
                request.CancelEventHandle = cancel;
                var handling = Task.Run(() => Addin.HandleRequest(request, progress =>
                {
                    if (progress != null && RpcServer.ReportProgress(progress.ToJson()) != RpcCallbackResult.Success)
                    {
                        SetQuietly(cancel);
                    }
                }));

                // While the addin works, the caller is asked now and then whether it still waits.
                while (!handling.Wait(HeartBeatInterval))
                {
                    if (RpcServer.MakeHeartBeat() != RpcCallbackResult.Success)
                    {
                        SetQuietly(cancel);
                    }
                }

                return handling.GetAwaiter().GetResult();
            }
        }

        public void DispatchEvent(Event ev)
        {
            switch (ev.Name)
            {
                case "SessionChangeEvent":
                    Addin.OnSessionChange(SessionChangeEventArgs.FromJson(ev.EventArgs));
                    break;
                case "UndelayedSessionChangeEvent":
                    Addin.OnUnDelayedSessionChangeEvent(SessionChangeEventArgs.FromJson(ev.EventArgs));
                    break;
                case "PowerEvent":
                    Addin.OnPowerEvent(PowerEventArgs.FromJson(ev.EventArgs));
                    break;
                case "AppxDeploymentEvent":
                    Addin.OnAppxDeploymentEvent(AppxDeploymentEventArgs.FromJson(ev.EventArgs));
                    break;
                case "RegistryChangeEvent":
                    Addin.OnRegistryChange(RegistryChangeEventArgs.FromJson(ev.EventArgs));
                    break;
                case "ProcessMonitorEvent":
                    Addin.OnProcMonEvent(ProcessMonitorEventArgs.FromJson(ev.EventArgs));
                    break;
                case "DeviceChangeEvent":
                    Addin.OnDeviceChange(DeviceChangeEventArgs.FromJson(ev.EventArgs));
                    break;
                case "NetworkChangeEvent":
                    Addin.OnNetworkChange(NetworkChangeEventArgs.FromJson(ev.EventArgs));
                    break;
                case "ScheduleEvent":
                    Addin.OnSchedulerEvent(ScheduleEventArgs.FromJson(ev.EventArgs));
                    break;
                case "WlanNotificationEvent":
                    Addin.OnWlanEvent(WlanEventArgs.FromJson(ev.EventArgs));
                    break;
                default:
                    Addin.OnCustomEvents(ev);
                    break;
            }
        }

        private static void SetQuietly(ManualResetEvent cancel)
        {
            try
            {
                cancel.Set();
            }
            catch (ObjectDisposedException)
            {
                // The request has already finished.
            }
        }

        private bool HandleRpc(string json, out string response, uint callerPid)
        {
            Response reply;
            try
            {
                var request = Request.FromJson(json);
                request.CallerPid = callerPid;
                using (Busy())
                {
                    reply = Handle(request) ?? new Response { Type = ResponseType.Final };
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"{Addin.Name}: {e}");
                reply = new Response { Type = ResponseType.Final, ErrorCode = e.HResult, ErrorDesc = e.Message };
            }

            response = reply.ToJson();
            return true;
        }

        private Timer _idleTimer;

        private TimeSpan _idleAfter;

        private int _handling;

        /// <summary>
        /// After this long without a request (none being handled), the host tells the service it is idle; again
        /// after each later request.
        /// </summary>
        public void ReportIdleAfter(TimeSpan idleAfter)
        {
            _idleAfter = idleAfter;
            _idleTimer = new Timer(_ => AddinEnvironment.ReportIdle(), null, idleAfter, Timeout.InfiniteTimeSpan);
        }

        private IDisposable Busy()
        {
            Interlocked.Increment(ref _handling);
            _idleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            return new Evritra.VantageService.Utilities.DisposeAction(() =>
            {
                if (Interlocked.Decrement(ref _handling) == 0)
                {
                    _idleTimer?.Change(_idleAfter, Timeout.InfiniteTimeSpan);
                }
            });
        }
    }
}
