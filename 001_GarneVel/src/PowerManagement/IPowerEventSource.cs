/*
 * Contract for a power-event source: the handler is attached to TriggerPowerSaving before
 * Initialize, and true asks to enter power saving while false asks to exit.
 */
using System;

namespace GarneVel.PowerManagement
{
    internal interface IPowerEventSource
    {
        Action<bool> TriggerPowerSaving { get; set; }
        void Initialize();
    }
}
