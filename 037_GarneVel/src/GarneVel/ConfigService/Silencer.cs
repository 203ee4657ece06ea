/*
 * Gate that holds back callers of GainPermission until KickOff sets a manual-reset event; Freeze
 * closes it again, and it starts closed. TimedKickOff opens it at once while any client is
 * connected, and otherwise arms a one-shot timer that opens it after the silent duration (five
 * minutes unless set). Instance gives a lazily created shared object, though the constructor stays
 * public.
 */
using System;
using System.Threading;

namespace GarneVel.ConfigService
{
    public class Silencer : IDisposable
    {
        private static readonly Lazy<Silencer> InstanceLazy = new Lazy<Silencer>(() => new Silencer());
        public static Silencer Instance => InstanceLazy.Value;
        private readonly Timer _timeoutTimer;
        private readonly ManualResetEvent _allowEvent;
        private TimeSpan _silentDuration = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Infinite = TimeSpan.FromMilliseconds(-1);

        public Silencer()
        {
            // Created disabled: infinite due time and period, so nothing fires until TimedKickOff
            // arms it. The state argument is unused.
            _timeoutTimer = new Timer((stat) => KickOff(), this, Silencer.Infinite, Silencer.Infinite);
            _allowEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Gain Silencer permission
        /// </summary>
        public bool GainPermission(int millisecondsTimeout)
        {
            // Returns false if the gate stays closed for the whole timeout; -1 waits without
            // limit.
            return _allowEvent.WaitOne(millisecondsTimeout);
        }
        public bool GainPermission()
        {
            return _allowEvent.WaitOne();
        }

        /// <summary>
        /// Freeze New Download Activity
        /// </summary>
        public void Freeze()
        {
            _allowEvent.Reset();
        }

        /// <summary>
        /// Freeze new action for seconds and kick off if no new UI activity detected
        /// </summary>
        public void TimedKickOff()
        {
            if (!VantageClientHelper.AllClientsExited())
            {
                KickOff();
                return;
            }
            // An infinite period makes it fire once. A second call restarts the countdown, and
            // Freeze does not cancel a pending one.
            _timeoutTimer.Change(_silentDuration, Silencer.Infinite);
        }

        public void SetSilenceDuration(uint seconds)
        {
            // Takes effect only at the next TimedKickOff; an armed countdown keeps its old length.
            _silentDuration =TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Let new action flow now
        /// </summary>
        public void KickOff()
        {
            _allowEvent.Set();
        }

        public void Dispose()
        {
            _timeoutTimer?.Dispose();
            _allowEvent?.Dispose();
        }
    }
}
