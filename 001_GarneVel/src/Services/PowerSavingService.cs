/*
 * Relays power-saving changes from the PowerManager singleton to shell subscribers. The
 * constructor subscribes once, so each instance forwards every later change. IsPowerSavingMode
 * reads the manager's current value on each access and keeps no copy.
 */
using System;
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.PowerManagement;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;


namespace GarneVel.Services
{
    public class PowerSavingService : IPowerSavingService
    {
        public PowerSavingService()
        {
            PowerManager.Instance.OnPowerSaving += PowerManager_OnPowerSaving;
        }

        public bool IsPowerSavingMode => PowerManager.Instance.IsPowerSavingMode;

        public int Instance_PowerSavingModeChanged { get; }

        public event Action<bool> OnPowerSavingModeChanged;

        private void PowerManager_OnPowerSaving(bool isPowerSaving)
        {
            try
            {
                // Exceptions thrown by subscribers are logged here and do not propagate back into
                // PowerManager's event raise.
                OnPowerSavingModeChanged?.Invoke(isPowerSaving);
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error($"PowerManager_OnPowerSaving Exception: {ex}");
            }
        }
    }
}
