/*
 * A process-wide lifecycle state machine, built on Stateless, with the states Init, Busy, Idle,
 * update session, maintenance and Stopping. Every trigger goes through Fire under a write lock,
 * and a trigger that the current state does not permit is ignored with false. Entry and exit
 * actions raise the Activated and MaintainState events on the thread pool. Some of them re-fire
 * Idle when no RPC request is counted and every client has exited, which lets maintenance begin
 * without waiting for another request to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.ConfigService;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Stateless;

namespace Evritra.VantageService.StateMachine
{
    internal class ServiceStateMachine : IDisposable
    {
        private static readonly Lazy<ServiceStateMachine> InstanceLazy = new Lazy<ServiceStateMachine>(() =>
        {
            return new ServiceStateMachine();
        });

        private readonly StateMachine<ServiceState, ServiceStateTrigger> _serviceStateMachine;

        /// <summary>
        /// Recursion is allowed because OnBusy and OnWaitingMaintain call Fire again while the
        /// outer Fire still holds the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Registry key holding the FirstUpdate marker.
        /// </summary>
        private const string VantageServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService";

        private ServiceStateMachine()
        {
            _serviceStateMachine = new StateMachine<ServiceState, ServiceStateTrigger>(ServiceState.Init);
            // Stopping permits no trigger, so once it is entered every later Fire returns false.
            _serviceStateMachine.Configure(ServiceState.Stopping);
            // Init has no Idle transition. The first HandleRequest or Stop leaves it and raises
            // Activated exactly once.
            _serviceStateMachine.Configure(ServiceState.Init)
                .OnExit(OnActivated)
                .Permit(ServiceStateTrigger.HandleRequest, ServiceState.Busy)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping);
            _serviceStateMachine.Configure(ServiceState.Idle)
                .Permit(ServiceStateTrigger.HandleRequest, ServiceState.Busy)
                .Permit(ServiceStateTrigger.DetectUpdate, ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping);
            _serviceStateMachine.Configure(ServiceState.Busy)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Idle)
                .Permit(ServiceStateTrigger.DetectUpdate, ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping)
                .OnEntry(OnBusy);
            // NoUpdates goes back to Busy, whose entry action can drop straight to Idle if nothing
            // is pending.
            _serviceStateMachine.Configure(ServiceState.InUpdateSession)
                .Permit(ServiceStateTrigger.Maintain, ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.PendingAddinUpdate, ServiceState.PendingAllAddinUpdate)
                .Permit(ServiceStateTrigger.NoUpdates, ServiceState.Busy);
            // The first time this state is left, the first-update logon simulation is scheduled.
            _serviceStateMachine.Configure(ServiceState.PendingAllAddinUpdate)
                .Permit(ServiceStateTrigger.CompleteAddinOnlyUpdate, ServiceState.Idle)
                .OnExit(SimulateSessionLogonIfIsFirstUpdate);
            // Idle, Stop and TriggerInstall all lead to Maintaining. The entry check lets Idle
            // fire at once when nothing is in flight.
            _serviceStateMachine.Configure(ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.TriggerInstall, ServiceState.Maintaining)
                .OnEntry(OnWaitingMaintain);
            _serviceStateMachine.Configure(ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stopping)
                .OnEntry(OnMaintainState);
        }

        public event EventHandler Activated;

        public event EventHandler MaintainState;

        public static ServiceStateMachine Instance
        {
            get
            {
                return InstanceLazy.Value;
            }
        }

        public ServiceState State
        {
            get
            {
                // Reads take the read lock, so they never see the state in the middle of a
                // transition.
                _readerWriterLockSlim.EnterReadLock();
                using (new DisposeAction(() => _readerWriterLockSlim.ExitReadLock()))
                {
                    return _serviceStateMachine.State;
                }
            }
        }

        /// <summary>
        /// CanFire and Fire run under one write lock, so no other trigger can change the state
        /// between the check and the transition.
        /// </summary>
        public bool Fire(ServiceStateTrigger trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (!_serviceStateMachine.CanFire(trigger))
                {
                    return false;
                }
                _serviceStateMachine.Fire(trigger);
                return true;
            }
        }

        public void Dispose()
        {
            _readerWriterLockSlim.Dispose();
        }

        protected virtual void OnMaintainState()
        {
            // Subscribers run on the thread pool, outside the write lock held during the
            // transition.
            Task.Run(() => MaintainState?.Invoke(this, EventArgs.Empty));
        }

        private void OnActivated()
        {
            Task.Run(() => Activated?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// For example, if no request is counted and every client has exited on entry, Idle fires
        /// and moves straight on to Maintaining. Otherwise RpcRequestCounter.Dispose fires Idle
        /// when the last request ends.
        /// </summary>
        private void OnWaitingMaintain()
        {
            if (RpcRequestCounter.RequestingCount == 0 && VantageClientHelper.AllClientsExited())
            {
                Instance.Fire(ServiceStateTrigger.Idle);
            }
        }

        private void OnBusy(StateMachine<ServiceState, ServiceStateTrigger>.Transition obj)
        {
            // Only Busy entered from InUpdateSession through NoUpdates falls through to Idle. Busy
            // entered through HandleRequest stays Busy until the counter fires Idle.
            if (obj.Source == ServiceState.InUpdateSession && RpcRequestCounter.RequestingCount == 0 && VantageClientHelper.AllClientsExited())
            {
                Instance.Fire(ServiceStateTrigger.Idle);
            }
        }

        private void SimulateSessionLogonIfIsFirstUpdate()
        {
            Task.Run(() =>
            {
                // A missing FirstUpdate value marks the first pass. It is written as "False"
                // before subscriptions are reinitialised, so later passes skip this block.
                if (Device.Registry.QueryValue(VantageServiceKey, "FirstUpdate") == null)
                {
                    Device.Registry.WriteValue(VantageServiceKey, "FirstUpdate", "False");
                    InServiceEventAgent.Instance.InitializeEventSubscription(true);
                }
            });
        }
    }
}
