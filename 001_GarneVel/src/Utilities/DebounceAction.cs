using System.Threading;

namespace GarneVel.Utilities
{
    /// <summary>Runs the action once, the given milliseconds after the last of a burst of Run calls.</summary>
    public class DebounceAction
    {
        private readonly Action _action;
        private readonly int _delayMs;
        private readonly Timer _timer;

        public DebounceAction(Action action, int delayMs)
        {
            _action = action;
            _delayMs = delayMs;
            _timer = new Timer(_ => _action(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Run()
        {
            _timer.Change(_delayMs, Timeout.Infinite);
        }

        /// <summary>Drops a pending run.</summary>
        public void Cancel()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
