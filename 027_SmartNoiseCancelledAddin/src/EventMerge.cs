/*
 * Collapses bursts of events into one callback. Each AddEvent restarts a one-shot 300 ms timer, so
 * the registered callback fires once, 300 ms after the last call. RegisteryCallback and the timer
 * handler take the same lock, so replacing the callback cannot interleave with an invocation.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SmartNoiseCancelledAddin
{
    internal class EventMerge
    {
        static readonly EventMerge _instance = new EventMerge();
        Action _callback;
        readonly object _timerObj = new object();
        readonly Timer _timer = new Timer();

        EventMerge()
        {
            GC.KeepAlive(_instance);
            GC.KeepAlive(_timerObj);
            GC.KeepAlive(_timer);
            GC.KeepAlive(_callback);
            _timer.Elapsed += OnTimerTrigger;
            _timer.Interval = 300;
            _timer.AutoReset = false;
            _timer.Enabled = false;
        }

        public static EventMerge GetInstance()
        {
            return _instance;
        }

        public void RegisteryCallback(Action callback)
        {
            lock (_timerObj)
            {
                _callback = callback;
            }
        }

        /// <summary>
        /// Stopping before starting resets the countdown. For example, calls at 0, 100 and 250 ms
        /// produce a single callback near 550 ms.
        /// </summary>
        public void AddEvent()
        {
            _timer.Stop();
            _timer.Start();
        }

        void OnTimerTrigger(object sender, ElapsedEventArgs e)
        {
            lock (_timerObj)
            {
                _callback?.Invoke();
            }
        }
    }
}
