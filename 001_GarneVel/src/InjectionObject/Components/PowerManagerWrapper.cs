/*
 * Mirrors Windows PowerManager battery and power-supply state to script. The properties read the
 * static PowerManager values on every access, converting enums to int and the discharge time to
 * milliseconds. The four change events are re-dispatched to listeners under the same names.
 */
using System.Runtime.InteropServices;
using Windows.Devices.Power;
using Windows.Foundation;
using Windows.System.Display;
using Windows.System.Power;
using GarneVel.InjectionObject.Components.Shared;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class PowerManagerWrapper : EventListener
    {
        public int RemainingChargePercent => PowerManager.RemainingChargePercent;

        /// <summary>
        /// TimeSpan converted to a double of milliseconds; for example, 90 minutes gives 5400000.
        /// </summary>
        public double RemainingDischargeTime => PowerManager.RemainingDischargeTime.TotalMilliseconds;

        public int BatteryStatus => (int)PowerManager.BatteryStatus;

        public int PowerSupplyStatus => (int)PowerManager.PowerSupplyStatus;

        public PowerManagerWrapper()
        {
            // These are static PowerManager events, so each instance created adds its own four
            // handlers and forwards every change.
            PowerManager.RemainingChargePercentChanged += OnRemainingChargePercentChanged;
            PowerManager.RemainingDischargeTimeChanged += OnRemainingDischargeTimeChanged;
            PowerManager.BatteryStatusChanged += OnBatteryStatusChanged;
            PowerManager.PowerSupplyStatusChanged += OnPowerSupplyStatusChanged;
        }

        public string GetBatterySelector()
        {
            // Returns the device selector string for battery devices, for use with device
            // enumeration APIs.
            return Battery.GetDeviceSelector();
        }

        private void OnPowerSupplyStatusChanged(object sender, object e)
        {
            DispatchEvent("PowerSupplyStatusChanged", e);
        }

        private void OnBatteryStatusChanged(object sender, object e)
        {
            DispatchEvent("BatteryStatusChanged", e);
        }

        private void OnRemainingDischargeTimeChanged(object sender, object e)
        {
            DispatchEvent("RemainingDischargeTimeChanged", e);
        }

        private void OnRemainingChargePercentChanged(object sender, object e)
        {
            DispatchEvent("RemainingChargePercentChanged", e);
        }
    }
}
