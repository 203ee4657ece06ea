/*
 * Hosts the service's RPC endpoint and its lifecycle. The constructor sets process-wide state and
 * subscribes to client connect and exit events, which toggle efficiency mode. Start frees the
 * endpoint, starts the RPC server, then waits for a user logon and for the initializer. It then
 * releases queued requests and starts the event pump, post-OOBE install and updates. Each request
 * is first checked against the state machine, then against the trust check, then it waits for
 * initialization before a MessageDispatcher handles it. Stop signals cancellation, stops
 * components, releases Wait and kills the process shortly after.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.ExceptionServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using GarneVel;
    using GarneVel.ConfigService;
    using GarneVel.RpcCommon;
    using GarneVel.ConfigService.Hypothesis;
    using GarneVel.ConfigService.Metrics;
    using GarneVel.Utilities.CVHelper;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.AutoUpdate;
    using Evritra.VantageService.ConfigServiceAgent;
    using Evritra.VantageService.ContractHandler.EventPump;
    using Evritra.VantageService.StateMachine;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.DeviceInformation;
    using Evritra.VantageService.Utilities.FileSystemUtil;
    using Microsoft.Win32;
    using Vanara.PInvoke;

    public class VantageService
    {
        /// <summary>
        /// These replies are fixed JSON with error code 403, sent without parsing the request.
        /// </summary>
        private const string ServiceShuttingResponse =
            "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service is Shuttingdown\"}";

        private const string ServiceMaintainResponse =
            "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service is Maintain, please wait for a while\"}";

        private const string DenyResponse =
            "{\"type\":0,\"percentage\":0,\"errorcode\":403,\"errordesc\":\"Service do not trust the connecting Client\"}";

        /// <summary>
        /// Set by Stop so that a caller blocked in Wait can return.
        /// </summary>
        private readonly ManualResetEventSlim _waitExitEvent = new ManualResetEventSlim(initialState: false);

        /// <summary>
        /// Passed to every MessageDispatcher; Stop sets it so handlers polling HeartBeat see a
        /// pending cancellation.
        /// </summary>
        private readonly ManualResetEventSlim _rpcCancelEvent = new ManualResetEventSlim(initialState: false);

        /// <summary>
        /// Requests that pass the trust check block on this until Start has started the event pump.
        /// </summary>
        private readonly ManualResetEventSlim _serviceInitFinishEvent = new ManualResetEventSlim(initialState: false);

        private RpcServer _rpcServerCtrl;

        private HypothesisManager _hypothesis;

        private ServiceStateMachine _stateMachine;

        public VantageService()
        {
            try
            {
                // Unhandled exceptions from any thread are reported to metrics and logged, since
                // the constructor's own catch covers only these setup steps.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                ServiceRunningSignal.CreateSignal();
                // This sets TLS 1.2 for outbound connections made through ServicePointManager in
                // this process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot);
                EnsureRegistryPermission();
                VantageClientHelper.NewClientConnected += NewConnected;
                VantageClientHelper.AllClientsQuit += OnAllClientsExited;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        public bool Start(string endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D")
        {
            _serviceInitFinishEvent.Reset();
            _waitExitEvent.Reset();
            // Other processes with these names are killed, skipping the current process, before
            // the RPC server tries to claim the endpoint.
            KillProcess("GarneVelService");
            KillProcess("Evritra.VantageService.Console");
            _rpcServerCtrl = new RpcServer(endpoint);
            _stateMachine = ServiceStateMachine.Instance;
            if (!_rpcServerCtrl.Start(RequestMade))
            {
                LogUtil.Logger.Error("not able to start RPC server, endpoint might be occupied by another process");
                // The process exits with code -99 when the endpoint cannot be opened.
                Environment.Exit(-99);
            }

            if (!VantageClientHelper.AllClientsExited())
            {
                // If clients are already recorded as connected, the state machine is moved out of
                // its initial state by the HandleRequest trigger.
                _stateMachine.Fire(ServiceStateTrigger.HandleRequest);
            }

            var cta = Device.Tag.DeviceTags;
            // The argument is true when there are no device tags or the tags lack
            // "System.Profile.CTA".
            HttpHelper.SetOutboundRule(cta == null || !cta.ContainsKey("System.Profile.CTA"));
            // The logon state is captured before the wait below, so RegisterEvents receives the
            // state as it was at start, not after waiting.
            var isUserLoggedOn = LogonStateHelper.UserLoggedOn();
            AddinHostValidator.ValidateAndLockAddinHosts();
            _hypothesis = new HypothesisManager(InServiceEventAgent.Instance);
            // Start blocks here until a user session exists.
            LogonStateHelper.WaitForUserLogon();
            using (var initializer = new ServiceInitializer())
            {
                initializer.Wait();
                InitializeEventPump();
                // Requests are released here, so they run while the post-OOBE install and update
                // activation are still in progress.
                _serviceInitFinishEvent.Set();
                EventRegister.RegisterEvents(isUserLoggedOn);
                DoPostOobeInstall.DoPostOobeInstallation();
                UpdateManager.Activate();
                InitializeServiceEfficiencyMode();
                return true;
            }
        }

        public void Wait()
        {
            _waitExitEvent.Wait();
        }

        public bool Stop()
        {
            // Cancellation is signalled first so handlers in flight start returning before the
            // server and components go down.
            _rpcCancelEvent.Set();

            // stop rpc server, cost 3S for CancelIO
            var stopRpcTask = Task.Run(() => _rpcServerCtrl.Stop());

            try
            {
                // If the machine never left Init, the state trigger, event pump stop and
                // hypothesis disposal are skipped, but file streams and add-in hosts are still
                // released.
                if (_stateMachine.State != ServiceState.Init)
                {
                    _stateMachine.Fire(ServiceStateTrigger.Stop);
                    EventPump.EventPump.Instance.Stop();
                    _hypothesis?.Dispose();
                }

                PackageValidator.ReleaseAllFileStream();
                AddinHostValidator.ReleaseAllAddinHosts();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            // Stop waits at most three seconds for the RPC server to stop, then continues either
            // way.
            stopRpcTask.Wait(TimeSpan.FromSeconds(3));
            _waitExitEvent.Set();
            // The kill runs 300 ms later on a pool thread, so Stop can return true before the
            // process ends.
            Task.Run(() =>
            {
                Thread.Sleep(millisecondsTimeout: 300);
                using (var thisProcess = Process.GetCurrentProcess())
                {
                    thisProcess.Kill();
                }
            });

            return true;
        }

        private static void InitializeServiceEfficiencyMode()
        {
            // The variable holds the result of AllClientsExited, so efficiency mode is turned on
            // when no client is connected and off otherwise.
            var hasClientConnected = VantageClientHelper.AllClientsExited();
            SetServiceEfficiencyMode(hasClientConnected);
        }

        private static void KillProcess(string processName)
        {
            try
            {
                var currentProcId = Process.GetCurrentProcess().Id;
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    using (process)
                    {
                        if (process.Id == currentProcId)
                        {
                            continue;
                        }

                        process.Kill();
                        if (!process.WaitForExit(3000))
                        {
                            LogUtil.Logger.Info("Kill process " + processName + " timeout");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while KillProcess. ErrMsg: " + ex.Message);
            }
        }

        private static void InitializeEventPump()
        {
            Silencer.Instance.TimedKickOff();
            EventPump.EventPump.Instance.Start();
        }

        private static void SetServiceEfficiencyMode(bool enabled)
        {
            try
            {
                using (var thisProcess = Process.GetCurrentProcess())
                {
                    thisProcess.SetEfficiencyMode(enabled);
                    if (enabled == true)
                    {
                        // hint the GC to do a garbage collect cycle.
                        GC.Collect();
                        // 30 × 1024 × 1024 is 31,457,280 bytes and 50 × 1024 × 1024 is 52,428,800
                        // bytes.
                        var minWorkingSetSizeInBytes = 30 * 1024 * 1024;
                        var maxWorkingSetSizeInBytes = 50 * 1024 * 1024;

                        // First, enforce the maximum working set size to trim the process working set.
                        var hardWS = Kernel32.QUOTA_LIMITS_HARDWS.QUOTA_LIMITS_HARDWS_MAX_ENABLE;
                        Kernel32.SetProcessWorkingSetSizeEx(
                            thisProcess.Handle,
                            minWorkingSetSizeInBytes,
                            maxWorkingSetSizeInBytes,
                            hardWS);

                        // Then release the hard maximum limit again.
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        hardWS = Kernel32.QUOTA_LIMITS_HARDWS.QUOTA_LIMITS_HARDWS_MAX_DISABLE;
                        Kernel32.SetProcessWorkingSetSizeEx(
                            thisProcess.Handle,
                            minWorkingSetSizeInBytes,
                            maxWorkingSetSizeInBytes,
                            hardWS);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static void OnAllClientsExited(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("All clients exit!");
            SetServiceEfficiencyMode(true);
        }

        private void NewConnected(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("UWP connected!");
            // A client connecting gives a chance to set the logon event if OOBE is complete and a
            // session exists.
            LogonStateHelper.UserLoggedOn();
            SetServiceEfficiencyMode(false);
        }

        [HandleProcessCorruptedStateExceptions]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MetricsAgent.LogUnhandledException(e);
            LogUtil.Logger.Warn(
                "UnhandledException: " + (e.ExceptionObject as Exception)?.Message);
        }

        private bool RequestMade(string request, out string response, uint clientPid)
        {
            // Every state except Maintaining and Stopping dispatches normally; Init is included,
            // and those requests then wait on the init event in Result.
            switch (_stateMachine.State)
            {
                case ServiceState.Init:
                case ServiceState.Idle:
                case ServiceState.Busy:
                case ServiceState.InUpdateSession:
                case ServiceState.PendingAllAddinUpdate:
                case ServiceState.WaitingMaintain:
                    response = Result(request, clientPid);
                    break;

                case ServiceState.Maintaining:
                    response = ServiceMaintainResponse;
                    break;

                case ServiceState.Stopping:
                    response = ServiceShuttingResponse;
                    break;

                default:
                    // A state not listed here throws out of the RPC callback instead of returning
                    // a response.
                    throw new ArgumentOutOfRangeException();
            }

            return true;
        }

        private string Result(string request, uint clientPid)
        {
            // Untrusted callers are denied before being counted or recorded as connected clients;
            // a trusted caller's allowedAddins limits which add-ins it may reach.
            if (!ProcTrustedStatusHelper.IsTrusted(
                clientPid,
                out HashSet<string> allowedAddins))
            {
                return DenyResponse;
            }

            using (var rpcCounter = new RpcRequestCounter())
            {
                VantageClientHelper.AddConnectedClient(clientPid);
                // This blocks with no timeout until Start finishes initialization, so early
                // requests queue here.
                _serviceInitFinishEvent.Wait();
                using (var dispatcher = new MessageDispatcher(_rpcCancelEvent, clientPid))
                {
                    // The boolean result is always true and is ignored; the response string may be
                    // null if a handler returned null.
                    dispatcher.HandleRequest(request, allowedAddins, out var rspString);
                    return rspString;
                }
            }
        }

        private void EnsureRegistryPermission()
        {
            try
            {
                // The 32-bit registry view is opened, so on 64-bit Windows this key resolves under
                // the WOW6432Node path.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var vantageKey = baseKey.OpenSubKey(@"SOFTWARE\EVRITRA\VantageService", writable: true))
                    {
                        if (vantageKey != null)
                        {
                            var accessSec = vantageKey.GetAccessControl();
                            // Built-in Users get read access (ExecuteKey) to the key, inherited by
                            // its subkeys.
                            var accessRule = new RegistryAccessRule(
                                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                RegistryRights.ExecuteKey,
                                InheritanceFlags.ContainerInherit,
                                PropagationFlags.None,
                                AccessControlType.Allow);
                            accessSec.AddAccessRule(accessRule);
                            vantageKey.SetAccessControl(accessSec);
                            using (var fileLoggerKey = vantageKey.OpenSubKey("FileLogger", writable: true))
                            {
                                // The FileLogger subkey, if present, gets the same security
                                // descriptor as its parent.
                                fileLoggerKey?.SetAccessControl(accessSec);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }
    }
}
