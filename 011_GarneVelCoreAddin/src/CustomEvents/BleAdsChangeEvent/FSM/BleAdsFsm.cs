using System;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Stateless;

namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM
{
    /// <summary>
    /// The BLE advertisement scan's state: Off until a caller starts it; Scanning while on and the machine is awake
    /// with enough battery; Paused while on but the machine sleeps or the battery is low (resume or charge scans
    /// again). Each change of state is fired as BleScanStateChangedEvent. The switch a caller sets is kept in the
    /// addin's settings, so the scan comes back on after a restart (HandleSwitchState).
    /// </summary>
    public class BleAdsFsm
    {
        public enum State
        {
            Off,
            Scanning,
            Paused
        }

        private const string SwitchKey = "BleScanSwitch";
        private static readonly Lazy<BleAdsFsm> InstanceLazy = new Lazy<BleAdsFsm>(() => new BleAdsFsm());
        private readonly StateMachine<State, object> _machine = new StateMachine<State, object>(State.Off);
        private readonly object _sync = new object();
        private bool _asleep;
        private bool _lowPower;

        public static BleAdsFsm Instance => InstanceLazy.Value;

        public State CurrentState => _machine.State;

        private BleAdsFsm()
        {
            _machine.Configure(State.Off)
                .PermitIf(ScanTriggers.Start, State.Scanning, () => !_asleep && !_lowPower)
                .PermitIf(ScanTriggers.Start, State.Paused, () => _asleep || _lowPower);
            _machine.Configure(State.Scanning)
                .OnEntry(BleAdvertisementScan.Start)
                .OnExit(BleAdvertisementScan.Stop)
                .Permit(ScanTriggers.Stop, State.Off)
                .PermitReentry(ScanTriggers.Reset)
                .Permit(SleepStateTriggers.Sleep, State.Paused)
                .Permit(PowerStateTriggers.LowPower, State.Paused);
            _machine.Configure(State.Paused)
                .Permit(ScanTriggers.Stop, State.Off)
                .PermitIf(SleepStateTriggers.Resume, State.Scanning, () => !_lowPower)
                .PermitIf(PowerStateTriggers.Charge, State.Scanning, () => !_asleep);
            _machine.OnUnhandledTrigger((state, trigger) => { });
            _machine.OnTransitioned(t =>
            {
                Logger.Info($"BleAdsFsm: {t.Source} -> {t.Destination} on {t.Trigger}");
                var state = "\"" + t.Destination + "\"";
                System.Threading.Tasks.Task.Run(() => EventHelper.FireCustomEvent(new Event { Name = "BleScanStateChangedEvent", EventArgs = state }));
            });
        }

        public void Fire(SleepStateTriggers trigger)
        {
            lock (_sync)
            {
                _asleep = trigger == SleepStateTriggers.Sleep;
                FireQuietly(trigger);
            }
        }

        public void Fire(PowerStateTriggers trigger)
        {
            lock (_sync)
            {
                _lowPower = trigger == PowerStateTriggers.LowPower;
                FireQuietly(trigger);
            }
        }

        public void Fire(ScanTriggers trigger)
        {
            lock (_sync)
            {
                if (trigger != ScanTriggers.Reset)
                {
                    AddinSetting.CurrentUser.Write(SwitchKey, trigger == ScanTriggers.Start ? "1" : "0");
                }

                FireQuietly(trigger);
            }
        }

        /// <summary>
        /// Brings the scan to the switch kept in the settings.
        /// </summary>
        public void HandleSwitchState()
        {
            try
            {
                Fire(AddinSetting.CurrentUser.Read(SwitchKey) == "1" ? ScanTriggers.Start : ScanTriggers.Stop);
            }
            catch (Exception e)
            {
                Logger.Error("BleAdsFsm.HandleSwitchState: " + e.Message);
            }
        }

        private void FireQuietly(object trigger)
        {
            try
            {
                _machine.Fire(trigger);
            }
            catch (Exception e)
            {
                Logger.Error($"BleAdsFsm: {trigger} failed: {e.Message}");
            }
        }
    }
}
