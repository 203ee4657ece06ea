using System;
using System.Threading;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.Addin
{
    /// <summary>
    /// Counts how many callers are using an add-in; when the count falls to zero, an idle timer
    /// starts and then asks for efficiency mode.
    /// </summary>
    public class AddinUsageCounter : IDisposable
    {
        // timer never trips
        private static readonly TimeSpan Infinite = TimeSpan.FromMilliseconds(-1);
        private static readonly TimeSpan OneMinute = TimeSpan.FromMinutes(1);

        // event fired when target timer is up
        public EventHandler EfficiencyModeRequested;
        public EventHandler MemoryFreeRequested;
        public EventHandler EfficiencyModeDeclined;

        // timeout in secs;
        private readonly uint _timeoutSec;

        // the timer;
        private readonly Timer _timer;
        private readonly Timer _memoryFreeTimer;

        // flag indicate someone is holding this addin
        private int _usingCount;

        private bool _disposed;

        // ctor
        public AddinUsageCounter(uint timeoutSec)
        {
            this._timeoutSec = timeoutSec;
            // Both timers are created stopped and are armed only by the ++ and -- operators.
            this._timer = new Timer(stat => TimerUp(), null, Infinite, Infinite);
            this._memoryFreeTimer = new Timer(stat => TimerUpForFreeMemory(), null, Infinite, Infinite);
        }

        // increment the counter
        public static AddinUsageCounter operator ++(AddinUsageCounter counter)
        {
            // came into alive status
            if (!counter._disposed && Interlocked.Add(ref counter._usingCount, 1) > 0)
            {
                // we need to exit the efficiency mode before return
                counter.ResetMemoryTimer();
                // just stop the timer
                counter.StopTimer();
            }

            return counter;
        }

        // decrement the counter
        public static AddinUsageCounter operator --(AddinUsageCounter counter)
        {
            // came into timeout status
            if (!counter._disposed && Interlocked.Add(ref counter._usingCount, -1) == 0)
            {
                counter.StartTimer();
            }

            return counter;
        }

        // dispose this object
        public void Dispose()
        {
            if (this._disposed)
            {
                return;
            }

            this._disposed = true;
            this.StopTimer();
            this._timer?.Dispose();
            this._memoryFreeTimer?.Dispose();
        }

        // start the timer
        private void StartTimer()
        {
            // One-shot timer: it fires once after _timeoutSec seconds, for example 300 gives five
            // minutes, and does not repeat.
            this._timer?.Change(TimeSpan.FromSeconds(this._timeoutSec), Infinite);
        }

        // stop the timer
        private void StopTimer()
        {
            this._timer?.Change(Infinite, Infinite);
            //reset the addin to normal status if we are in EfficiencyModeRequested
            this.EfficiencyModeDeclined?.Invoke(this, null);
        }

        // when the timer is up
        private void TimerUp()
        {
            try
            {
                this.EfficiencyModeRequested?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        // reset the free memory trigger
        private void ResetMemoryTimer()
        {
            // Stopped before it is re-armed, so a one-minute callback already pending does not
            // fire early.
            this._memoryFreeTimer?.Change(Infinite, Infinite);
            this._memoryFreeTimer?.Change(OneMinute, Infinite);
        }

        // when the timer is up
        private void TimerUpForFreeMemory()
        {
            try
            {
                this.MemoryFreeRequested?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }
    }
}
