/*
 * Manages the lifetime of add-in host processes that the service launches. AddinFsm is a per-host
 * state machine that tracks idle, busy, keep-alive and pending-update states. Machines that go
 * idle while clients remain are queued in a shared list with a size cap, and the oldest is
 * terminated when the cap is reached. AddinHost launches the host process, waits on a named global
 * event for it to report ready, then forwards requests and events to it over RPC and marks its
 * machine busy on each call. When the machine enters Terminating, AddinHost asks the process over
 * RPC to exit and then kills it, while a usage counter drives efficiency mode and working-set
 * trimming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using GarneVel;
using GarneVel.ConfigService;
using GarneVel.RpcCommon;
using Vanara.PInvoke;
using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Subscription;

namespace Evritra.VantageService.Addin
{
    internal class AddinFsm : IDisposable
    {
        internal enum AddinState
        {
            Idle,
            IdleAlive,
            Busy,
            BusyAlive,
            BusyPending,
            IdlePending,
            BusyUpdating,
            Terminating
        };

        internal enum AddinStateTriggers
        {
            Idle,
            Invoke,
            Terminate,
            KeepAlive,
            CancelAlive,
            PendingUpdate
        };

        /// <summary>
        /// Starts in Busy, and Busy does not permit Terminate, so a new host cannot be terminated
        /// by quota eviction or client exit until it has gone idle.
        /// </summary>
        private readonly Stateless.StateMachine<AddinState, AddinStateTriggers> _fsm =
            new Stateless.StateMachine<AddinState, AddinStateTriggers>(AddinState.Busy);
        /// <summary>
        /// Recursion is allowed because entry actions call Fire again on the same thread while the
        /// write lock is still held, for example Idle entry firing Terminate when no clients
        /// remain.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Shared by all machines, oldest idle machine first; read and changed only under
        /// IdleFsmLock.
        /// </summary>
        private static readonly LinkedList<AddinFsm> IdleFsm = new LinkedList<AddinFsm>();
        private static readonly object IdleFsmLock = new object();

        /// <summary>
        /// Read from cloud config when the type loads, with a fallback of 5, and read again each
        /// time all clients quit.
        /// </summary>
        public static uint IdleQuota { get; set; } = GetDefaultAddinIdleQuota();

        public event EventHandler Terminating;

        public bool IsTerminating
        {
            get
            {
                _readerWriterLockSlim.EnterReadLock();
                using (new DisposeAction(() => _readerWriterLockSlim.ExitReadLock()))
                {
                    return _fsm.IsInState(AddinState.Terminating);
                }
            }
        }
        public AddinFsm()
        {
            _fsm.Configure(AddinState.Idle)
                .OnEntry(() =>
                {
                    // With no clients left, an idle host is terminated at once instead of being
                    // queued.
                    if (VantageClientHelper.AllClientsExited())
                    {
                        Fire(AddinStateTriggers.Terminate);
                    }
                    else
                    {
                        AddToIdleFsm(this);
                    }
                })
                .OnExit(() =>
                {
                    // Any transition out of Idle schedules the removal of this machine from the
                    // shared queue.
                    RemoveFromIdleFsm(this);
                })
                .Permit(AddinStateTriggers.Invoke, AddinState.Busy)
                .Permit(AddinStateTriggers.Terminate, AddinState.Terminating)
                .Permit(AddinStateTriggers.KeepAlive, AddinState.IdleAlive);

            _fsm.Configure(AddinState.Busy)
                .Permit(AddinStateTriggers.KeepAlive, AddinState.BusyAlive)
                .Permit(AddinStateTriggers.Idle, AddinState.Idle);

            // The keep-alive states do not permit Terminate, so quota eviction and client exit
            // leave them running; only CancelAlive or a pending update leads them toward
            // termination.
            _fsm.Configure(AddinState.IdleAlive)
                .Permit(AddinStateTriggers.CancelAlive, AddinState.Idle)
                .Permit(AddinStateTriggers.PendingUpdate, AddinState.IdlePending)
                .Permit(AddinStateTriggers.Invoke, AddinState.BusyAlive);

            _fsm.Configure(AddinState.BusyAlive)
                .Permit(AddinStateTriggers.CancelAlive, AddinState.Busy)
                .Permit(AddinStateTriggers.PendingUpdate, AddinState.BusyPending)
                .Permit(AddinStateTriggers.Idle, AddinState.IdleAlive);

            // A pending update on a busy host defers termination. Terminate or CancelAlive moves
            // it to BusyUpdating, which reaches Terminating only when the host next goes idle.
            _fsm.Configure(AddinState.BusyPending)
                .Permit(AddinStateTriggers.Idle, AddinState.IdlePending)
                .Permit(AddinStateTriggers.Terminate, AddinState.BusyUpdating)
                .Permit(AddinStateTriggers.CancelAlive, AddinState.BusyUpdating)
                .OnEntry(FireTerminateIfNoClient);

            // Once idle with an update pending, Terminate or CancelAlive ends the host. A new call
            // moves it back to BusyPending instead.
            _fsm.Configure(AddinState.IdlePending)
                .Permit(AddinStateTriggers.Terminate, AddinState.Terminating)
                .Permit(AddinStateTriggers.CancelAlive, AddinState.Terminating)
                .Permit(AddinStateTriggers.Invoke, AddinState.BusyPending)
                .OnEntry(FireTerminateIfNoClient);

            _fsm.Configure(AddinState.BusyUpdating).Permit(AddinStateTriggers.Idle, AddinState.Terminating);
            // Handlers get a null sender and null args. AddinHost subscribes NotifyAndKill here to
            // stop its process.
            _fsm.Configure(AddinState.Terminating).OnEntry(() => { Terminating?.Invoke(null, null); });
            // Every machine receives Terminate when all clients quit, but Fire drops it in states
            // that do not permit it.
            VantageClientHelper.AllClientsQuit += OnUwpQuit;
        }

        public void SetIdle()
        {
            Fire(AddinStateTriggers.Idle);
        }

        public void KeepAlive()
        {
            Fire(AddinStateTriggers.KeepAlive);
        }

        public void CancelAlive()
        {
            Fire(AddinStateTriggers.CancelAlive);
        }

        public void SetBusy()
        {
            Fire(AddinStateTriggers.Invoke);
        }

        public void PendingUpdate()
        {
            Fire(AddinStateTriggers.PendingUpdate);
        }

        /// <summary>
        /// Runs on a thread-pool task, so the caller, still inside Fire's write lock, never waits
        /// on IdleFsmLock. With a quota of 5 and five machines already queued, the sixth one to
        /// arrive evicts the first and is appended last.
        /// </summary>
        private static void AddToIdleFsm(AddinFsm addinFsm)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (IdleFsmLock)
                    {
                        if (IdleFsm.Count >= IdleQuota)
                        {
                            var first = IdleFsm.First.Value;
                            IdleFsm.RemoveFirst();
                            // The evicted machine is terminated on a separate task, so its Fire
                            // and the host kill that follows do not run while IdleFsmLock is held.
                            Task.Run(() => TerminateFsm(first));
                        }

                        IdleFsm.AddLast(addinFsm);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }

        /// <summary>
        /// If the evicted machine has left Idle in the meantime, for example by becoming Busy, Fire
        /// ignores the Terminate trigger.
        /// </summary>
        private static void TerminateFsm(AddinFsm first)
        {
            try
            {
                first.Fire(AddinStateTriggers.Terminate);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private static uint GetDefaultAddinIdleQuota()
        {
            // A missing config, missing settings object or missing value all fall back to 5.
            return SubscriptionManager.CloudConfig?.AddinLifecycleSettings?.IdleQuotaSettings ?? 5;
        }

        /// <summary>
        /// Also runs on a task. Removing a machine that is not in the list does nothing.
        /// </summary>
        private static void RemoveFromIdleFsm(AddinFsm addinFsm)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (IdleFsmLock)
                    {
                        IdleFsm.Remove(addinFsm);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });
        }

        /// <summary>
        /// Every transition passes through here under the write lock. CanFire filters out triggers
        /// the current state does not permit, so a call such as SetIdle on an already idle machine
        /// is a no-op and does not throw.
        /// </summary>
        private void Fire(AddinStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_fsm.CanFire(trigger))
                {
                    _fsm.Fire(trigger);
                }
            }
        }

        /// <summary>
        /// IdleQuota is reloaded from config each time this handler runs, once for each live
        /// machine.
        /// </summary>
        private void OnUwpQuit(object sender, EventArgs e)
        {
            Fire(AddinStateTriggers.Terminate);
            IdleQuota = GetDefaultAddinIdleQuota();
        }

        private void FireTerminateIfNoClient()
        {
            if (VantageClientHelper.AllClientsExited())
            {
                Fire(AddinStateTriggers.Terminate);
            }
        }

        /// <summary>
        /// Dequeues the machine and detaches it from the client-quit event, so it no longer
        /// receives Terminate from that source.
        /// </summary>
        public void Dispose()
        {
            RemoveFromIdleFsm(this);
            VantageClientHelper.AllClientsQuit -= OnUwpQuit;
        }
    }

    public class AddinHost : IDisposable
    {
        /// <summary>
        /// Grants the Modify right, which lets any user set the ready event. It is added only for
        /// add-ins that run as the user.
        /// </summary>
        private static readonly EventWaitHandleAccessRule AllowEveryoneSetEvent = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.Modify,
                AccessControlType.Allow);

        private static readonly EventWaitHandleAccessRule AllowSystemFullControl = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow);

        /// <summary>
        /// Session used for every user-session launch. It is shared by all hosts and replaced by
        /// SetActiveSessionId.
        /// </summary>
        private static uint _sessionId = ProcessUtil.ProcessLauncher.GetLoggedInUserSessionId();
        private Process _process;
        private AddinFsm _fsm;
        private AddinUsageCounter _addinUsageCounter;
        private bool _processExited = false; // guarded by nothing.
        /// <summary>
        /// Set by PendingAddinExit. OnManualInstall kills the host only after this flag is set.
        /// </summary>
        private bool _pendingInstall;

        internal AddinHost(AddinManifest addin)
        {
            // Non-elevated and interactive add-ins launch into the user session, so an active
            // session is required; without one, construction throws.
            if (!addin.IsElevatedAddin || addin.Interactive)
            {
                if (!AddinHostManager.DetectActiveSessionIn30Seconds())
                {
                    throw new Exception($"cannot find active session in 30 seconds. lastError: {Marshal.GetLastWin32Error()}");
                }
            }
            var addinpath = $"{SubscriptionManager.AddinRoot}\\{addin.Name}\\{addin.Version}";

            GarneVel.Utilities.CVHelper.PackageValidator.ValidatePackageFolder(addinpath, false);
            Name = addin.Name;
            _fsm = new AddinFsm();
            var dll = addinpath + $"\\{addin.Name}.dll";
            var exe = AddinHostValidator.GetAddinHostPath(dll, addin);
            // Unique per launch: the add-in name plus a 32-hex-digit GUID. It is used both as the
            // RPC endpoint and in the ready event's name.
            Endpoint = $"{addin.Name}.{Guid.NewGuid():N}";

            // Space-separated arguments: name, DLL path, endpoint, service signal id and the idle
            // timeout in seconds.
            var arguments = $"{Name} {dll} {Endpoint} {ServiceRunningSignal.SignalId} {GetAddinIdleTimeout(Name)}";
            var eventWaitHandleSecurity = new EventWaitHandleSecurity();
            eventWaitHandleSecurity.AddAccessRule(AllowSystemFullControl);

            if (addin.RunAs == RunAs.User)
                eventWaitHandleSecurity.AddAccessRule(AllowEveryoneSetEvent);
            // Manual-reset global event that the host process sets when it is ready. It exists
            // before any launch, so an early signal is kept.
            using (var readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\VantageAddin" + Endpoint, out bool _,
                eventWaitHandleSecurity))
            {
                using(var processLauncher = new ProcessUtil.ProcessLauncher())
                {
                    if (addin.Name.Equals("GenericMessagingAddin") || addin.NoShowWindowFlags)
                    {
                        processLauncher.DisableShowWindowFlags();
                    }
                    // Up to three launch attempts. A launch that returns no process simply moves
                    // on to the next attempt.
                    int i = 0;

                    while (i++ < 3)
                    {
                        // Clears any signal left over from a previous attempt before launching
                        // again.
                        readyEvent.Reset();
                        // Elevated interactive add-ins and non-elevated add-ins both launch in the
                        // user session and differ only in the last flag. Elevated non-interactive
                        // add-ins launch directly from the service.
                        _process = addin.IsElevatedAddin
                            ? (addin.Interactive
                                ? processLauncher.LaunchUserProcessOnSession(exe, arguments, _sessionId, null, false, true)
                                : processLauncher.LaunchProcess(exe, arguments, false))
                            : processLauncher.LaunchUserProcessOnSession(exe, arguments, _sessionId, null, false, false);

                        if (_process != null)
                        {
                            _process.EnableRaisingEvents = true;
                            var label = AddinHostManager.GetUserName(addin) + "-" + addin.Name;
                            LogUtil.Logger.Info($"{label}({_process.Id}) created!");
                            int j = 0;
                            // Polls once a second for up to 30 seconds and stops early when the
                            // host is ready or the process has exited.
                            while (j++ < 30)
                            {
                                if (readyEvent.WaitOne(TimeSpan.FromSeconds(1)))
                                {
                                    break;
                                }

                                if (_process.HasExited)
                                {
                                    LogUtil.Logger.Info($"{label}({_process.Id}) exited unexpectedly!");
                                    break;
                                }
                            }

                            // Checks the event once more, so a signal that arrived just as the
                            // polling ended still counts as ready.
                            if (readyEvent.WaitOne(0))
                            {
                                LogUtil.Logger.Info($"{label}({_process.Id}) Ready to Receive contracts!");
                                break;
                            }

                            // The host is not ready. The catalog install is ensured first, then
                            // the process is killed if it is still running and released before the
                            // next attempt.
                            try
                            {
                                GarneVel.Utilities.CVHelper.Catalog.AddinCatalogHelper.EnsureAddinCatalogInstalled(addin);
                                if (!_process.HasExited)
                                {
                                    LogUtil.Logger.Warn(
                                        $"30s Timedout and process still not ready, killing it, RetryCount: {i}");
                                    _process.Kill();
                                }

                                _process.Dispose();
                            }
                            catch (Exception e)
                            {
                                LogUtil.Logger.Warn(e.Message);
                            }

                            _process = null;
                        }
                    }

                    // Reached when all three attempts failed or none produced a process.
                    if (_process == null)
                    {
                        throw new Exception("Failed to create responsive AddinHost for " + addin.Name);
                    }

                    _process.EnableRaisingEvents = true;
                    // Exited is attached only after readiness. Reading HasExited right afterwards
                    // records an exit that happened before the handler was attached.
                    _process.Exited += OnProcessOnExited;
                    _processExited = _process.HasExited;
                }
            }

            // From here on, the machine entering Terminating kills this process, and a manual
            // install request kills it once a pending install has been flagged.
            _fsm.Terminating += NotifyAndKill;
            UpdateManager.ManualInstallRequested += OnManualInstall;
            KeepAliveIfWhiteListed();
            // Created with the per-add-in efficiency-mode timeout. Its three events switch
            // efficiency mode and trim memory.
            _addinUsageCounter = new AddinUsageCounter(GetAddinEfficiencyModeTimeout(Name));
            _addinUsageCounter.EfficiencyModeDeclined += ExitEfficiencyMode;
            _addinUsageCounter.EfficiencyModeRequested += EnterEfficiencyMode;
            _addinUsageCounter.MemoryFreeRequested += MemoryFreeRequested;
        }

        public bool IsAlive
        {
            get
            {
                // One read of the field, so all three checks below apply to the same process
                // object.
                var process = SnapshotProcess();
                // False once an exit has been observed (through the Exited event or error 1722
                // from RPC), the machine is terminating, or the process is gone or has exited.
                return !_processExited &&
                       !_fsm.IsTerminating &&
                       (process != null && !process.HasExited);
            }

        }
        public string Endpoint { get; }
        public string Name { get; }

        internal int? ProcessId
        {
            get { return SnapshotProcess()?.Id; }
        }

        /// <summary>
        /// Looks up the add-in's own entry, then the default entry, then falls back to 10 seconds;
        /// a map holding only default=30 gives 30.
        /// </summary>
        private static uint GetAddinEfficiencyModeTimeout(string name)
        {
            var timeoutMap = SubscriptionManager.CloudConfig?.AddinLifecycleSettings?.EfficiencyModeTimeoutSettings;
            if (timeoutMap != null && timeoutMap.Any())
            {
                if (timeoutMap.TryGetValue(name, out var timeout) ||
                    timeoutMap.TryGetValue("default", out timeout))
                {
                    return timeout;
                }
            }

            return 10; //second
        }

        /// <summary>
        /// Same order as the efficiency timeout: the add-in's name, then the default entry, then 10
        /// seconds.
        /// </summary>
        private static uint GetAddinIdleTimeout(string name)
        {
            var timeoutMap = SubscriptionManager.CloudConfig?.AddinLifecycleSettings?.IdleTimeoutSettings;
            if (timeoutMap != null && timeoutMap.Any())
            {
                if (timeoutMap.TryGetValue(name, out var timeout))
                {
                    return timeout;
                }

                if (timeoutMap.TryGetValue("default", out var defaultTimeout))
                {
                    return defaultTimeout;
                }
            }

            return 10; //second
        }

        public delegate RpcCallbackResult ProgressCallBack(string progress);

        public static void SetActiveSessionId(int changeDescriptionSessionId)
        {
            _sessionId = (uint)changeDescriptionSessionId;
        }

        /// <summary>
        /// The usage counter is raised for the whole call, and the DisposeAction lowers it even
        /// when an exception is thrown. The machine is marked busy before the RPC. Any exception is
        /// logged and null is returned, so callers must handle a null response.
        /// </summary>
        public Response ForwardRequest(Request request, ProgressCallBack progressCallback, RpcClient.HeartBeatCallBack heartBeat)
        {
            try
            {
                LogUtil.Logger.Trace()?.Invoke("request " + request.Id + " forwarding to $" + Name);

                _addinUsageCounter++;
                using (new DisposeAction(() => { _addinUsageCounter--; }))
                {
                    SetBusy();
                    var s = new RpcClient(Endpoint)
                        .MakeRequest(request.ToJson(), progress => progressCallback?.Invoke(progress) ?? default(RpcCallbackResult), heartBeat)
                        
                        ;
                    var response = Response.FromJson(s);
                    // Error code 1722 marks the host as exited, so IsAlive reports false from then
                    // on.
                    if (response.ErrorCode == 1722)
                    {
                        _processExited = true;
                    }

                    return response;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return null;
        }


        /// <summary>
        /// Wraps the event as an EventRecieved request on the GarneVel.EventHub contract. Unlike
        /// ForwardRequest, busy is set after the send, and failures are only logged.
        /// </summary>
        public void SendEvent(Event ev)
        {
            try
            {
                _addinUsageCounter++;

                using (new DisposeAction(() => { _addinUsageCounter--; }))
                {
                    var event1 = new Request
                    {
                        Contract = "GarneVel.EventHub",
                        Command = "EventRecieved",
                        Payload = ev.ToJson()
                    };
                    var s = new RpcClient(Endpoint).MakeRequest(event1.ToJson(), null, null);

                    if (Response.FromJson(s).ErrorCode == 1722)
                    {
                        _processExited = true;
                    }

                    SetBusy();

                    LogUtil.Logger.Debug("event sent to " + Name + "\n request:" + event1.Payload + " \n response:" + s);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }


        /// <summary>
        /// Any KeepAliveSettings entry for this add-in enables keep-alive here, whatever its value.
        /// At construction, only the value "always" does.
        /// </summary>
        public void KeepAlive()
        {
            var map = SubscriptionManager.CloudConfig?.AddinLifecycleSettings?.KeepAliveSettings;
            if (map != null && map.Any() && map.ContainsKey(Name))
            {
                _fsm.KeepAlive();
            }
        }

        /// <summary>
        /// Takes the machine out of keep-alive first, then tells the host process with a
        /// CancelAliveEvent.
        /// </summary>
        public void CancelAlive()
        {
            _fsm.CancelAlive();
            SendEvent(new Event { Name = "CancelAliveEvent" });
        }

        public void SetBusy()
        {
            _fsm.SetBusy();
        }

        /// <summary>
        /// Going idle also trims the process working set, which blocks the caller for about one
        /// second.
        /// </summary>
        public void SetIdle()
        {
            _fsm.SetIdle();
            FreeUpMemory();
        }

        /// <summary>
        /// Handlers are unhooked before each object is disposed, then the process is killed if it
        /// is still running. Errors are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                UpdateManager.ManualInstallRequested -= OnManualInstall;
                if (_fsm != null)
                {
                    _fsm.Terminating -= NotifyAndKill;
                    _fsm.Dispose();
                    _fsm = null;
                }

                if (_addinUsageCounter != null)
                {
                    _addinUsageCounter.EfficiencyModeDeclined -= ExitEfficiencyMode;
                    _addinUsageCounter.EfficiencyModeRequested -= EnterEfficiencyMode;
                    _addinUsageCounter.MemoryFreeRequested -= MemoryFreeRequested;
                    _addinUsageCounter.Dispose();
                    _addinUsageCounter = null;
                }

                if (_process != null)
                {
                    TryKillIfAlive();
                    DisposeProcess();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Flags the pending install and moves a keep-alive machine into a pending state; other
        /// states ignore the trigger. It then sets readyInstallEvent and blocks until the process
        /// exits. The event is also set on failure, so the waiting side is released either way.
        /// </summary>
        internal void PendingAddinExit(EventWaitHandle readyInstallEvent)
        {
            try
            {
                _pendingInstall = true;
                _fsm.PendingUpdate();
                readyInstallEvent.Set();
                SnapshotProcess()?.WaitForExit();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
                readyInstallEvent.Set();
            }
        }

        protected void OnManualInstall(object sender, EventArgs e)
        {
            if (_pendingInstall)
            {
                LogUtil.Logger.Trace("Manual Install triggered! Killing AddinHost");
                NotifyAndKill(sender, e);
            }
        }

        /// <summary>
        /// Sends an AddinHost.Terminating request and logs the reply, then kills the process
        /// whatever the reply says. If the request throws, the kill is skipped and the error is
        /// logged.
        /// </summary>
        protected void NotifyAndKill(object sender, EventArgs eventArgs)
        {
            try
            {
                LogUtil.Logger.Trace("Notifying " + Name + " to exit");
                var response = new Request { Contract = "AddinHost.Terminating" };
                LogUtil.Logger.Debug(new RpcClient(Endpoint).MakeRequest(response.ToJson(), null, null));


                LogUtil.Logger.Trace("Killing  " + Name + " AddinHost...");
                SnapshotProcess()?.Kill();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }


        /// <summary>
        /// Trims memory before throttling the process. Nothing more happens once the process object
        /// is gone.
        /// </summary>
        private void EnterEfficiencyMode(object sender, EventArgs e)
        {
            FreeUpMemory();
            var process = SnapshotProcess();
            if (process == null) return;
            process.SetEfficiencyMode(true);
        }

        private void MemoryFreeRequested(object sender, EventArgs e)
        {
            FreeUpMemory();
        }

        private void FreeUpMemory()
        {
            try
            {
                var process = SnapshotProcess();
                if (process == null || process.HasExited) return;
                // Minimum 1 MiB (1048576 bytes), maximum 4 MiB (4194304 bytes).
                var dwMinValue = 1024 * 1024; // in byte
                var dwMaxValue = 1024 * 1024 * 4; // in byte
                // With the hard maximum enabled, Windows forces the working set down to at most 4
                // MiB.
                var flags = Kernel32.QUOTA_LIMITS_HARDWS.QUOTA_LIMITS_HARDWS_MAX_ENABLE;
                if (!Kernel32.SetProcessWorkingSetSizeEx(new HPROCESS(process.Handle), (SizeT)dwMinValue, (SizeT)dwMaxValue, flags))
                {
                    LogUtil.Logger.Error($"{Marshal.GetLastWin32Error()}");
                }

                // After one second the hard cap is disabled again, so the process can grow back.
                // The result of the second call is not checked.
                Thread.Sleep(TimeSpan.FromSeconds(1));
                var flags2 = Kernel32.QUOTA_LIMITS_HARDWS.QUOTA_LIMITS_HARDWS_MAX_DISABLE;
                Kernel32.SetProcessWorkingSetSizeEx(new HPROCESS(process.Handle), (SizeT)dwMinValue, (SizeT)dwMaxValue, flags2);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private void ExitEfficiencyMode(object sender, EventArgs e)
        {
            var process = SnapshotProcess();
            if (process == null) return;
            process.SetEfficiencyMode(false);
        }

        /// <summary>
        /// Warning: lock shouldn't be called when using this call back. Deadlock occurs.
        /// See http://stackoverflow.com/questions/33420923/why-would-unsubscribing-from-an-event-introduce-a-deadlock
        /// </summary>
        private void OnProcessOnExited(object o, EventArgs args)
        {
            // The exit is recorded first, so IsAlive turns false before the process object is
            // released.
            _processExited = true;
            DisposeProcess();
        }

        private void DisposeProcess()
        {
            // The exchange lets only one of the Exited handler and Dispose release the process;
            // the other sees null and returns.
            var p = Interlocked.Exchange(ref _process, null);
            if (p == null) return;
            try
            {
                // A failure to unsubscribe is ignored, so the process is still disposed.
                p.Exited -= OnProcessOnExited;
            }
            catch (Exception)
            {
            }

            p.Dispose();
        }

        private void TryKillIfAlive()
        {
            try
            {
                var process = SnapshotProcess();
                // The kill is skipped once an exit has already been observed by any of the checks.
                if(process != null && !_processExited && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// A single volatile read. Callers work on the local copy because DisposeProcess can set
        /// the field to null on another thread.
        /// </summary>
        private Process SnapshotProcess()
        {
            return Volatile.Read(ref _process);
        }
        /// <summary>
        /// At construction, keep-alive starts only when this add-in's config value is exactly
        /// "always".
        /// </summary>
        private void KeepAliveIfWhiteListed()
        {
            var map = SubscriptionManager.CloudConfig?.AddinLifecycleSettings?.KeepAliveSettings;
            if (map != null && map.Any() && map.ContainsKey(Name) && map[Name] == "always")
            {
                _fsm.KeepAlive();
            }
        }
    }
}
