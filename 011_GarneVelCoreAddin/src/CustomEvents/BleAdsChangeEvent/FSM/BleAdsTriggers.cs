namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM
{
    /// <summary>The machine going to sleep (suspend, shutdown, standby) and waking.</summary>
    public enum SleepStateTriggers
    {
        Sleep,
        Resume
    }

    /// <summary>The power source: on battery, charging, battery low.</summary>
    public enum PowerStateTriggers
    {
        Drain,
        Charge,
        LowPower
    }

    /// <summary>Callers switching the BLE advertisement scan on, off, or restarting it.</summary>
    public enum ScanTriggers
    {
        Start,
        Stop,
        Reset
    }
}
