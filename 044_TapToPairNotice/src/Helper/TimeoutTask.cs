/*
 * Runs a callback once on the dispatcher after a fixed timeout, with pause and resume that keep
 * the unused time. Start resets the countdown to the full timeout, and Pause stops the
 * DispatcherTimer and subtracts the elapsed time. Resume starts a new timer for the time left.
 * Cancel, or the tick itself, resets everything. The DispatcherTimer ticks on the dispatcher of
 * the thread that calls Start or Resume.
 */
using System;
using System.Windows.Threading;

namespace TapToPairNotice.Helper
{
    public class TimeoutTask
    {
        private DispatcherTimer _timer;
        private TimeSpan _timeout;
        private Action _onTimeout;
        private DateTime _startTime;
        private TimeSpan _remainingTime;
        private bool _isPaused;
        /// <summary>
        /// While the timer runs, the value counts down from the last start. For example, a 10 s
        /// timeout paused after 4 s leaves 6 s, and 2 s after resuming it reports 4 s. When idle it
        /// reports the full timeout.
        /// </summary>
        public TimeSpan RemainingTime
        {
            get
            {
                if (_isPaused)
                    return _remainingTime;
                if (_timer != null)
                    return _remainingTime - (DateTime.Now - _startTime);

                return _timeout;
            }
        }


        public TimeoutTask(TimeSpan timeout, Action onTimeout)
        {
            _timeout = timeout;
            _remainingTime = timeout;
            _onTimeout = onTimeout ?? throw new ArgumentNullException(nameof(onTimeout));
        }

        public void Start()
        {
            Start(_onTimeout);
        }

        public void Start(Action newAction)
        {
            if (newAction == null)
                throw new ArgumentNullException(nameof(newAction));

            Cancel();

            _onTimeout = newAction;
            _remainingTime = _timeout;
            StartTimer(_remainingTime);
            _isPaused = false;
        }

        public void Pause()
        {
            if (_timer == null || _isPaused) return;

            _timer.Stop();
            _timer = null;
            // Subtracts only this run's elapsed time, so several pause and resume cycles add up
            // correctly.
            _remainingTime -= (DateTime.Now - _startTime);
            _isPaused = true;
        }

        public void Resume()
        {
            // Returns without doing anything when the task is not paused or no time is left.
            if (!_isPaused || _remainingTime <= TimeSpan.Zero)
                return;

            StartTimer(_remainingTime);
            _isPaused = false;
        }

        public void Cancel()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
            _remainingTime = _timeout;
            _isPaused = false;
        }

        private void StartTimer(TimeSpan interval)
        {
            _timer = new DispatcherTimer();
            _timer.Interval = interval;
            _startTime = DateTime.Now;
            // Cancel runs before the callback, so the task is idle and reset when the callback
            // fires, and the callback may call Start again.
            _timer.Tick += (s, e) =>
            {
                Cancel();
                _onTimeout?.Invoke();
            };
            _timer.Start();
        }
    }
}
