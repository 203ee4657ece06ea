/*
 * Wraps one AutoResetEvent behind IAutoResetEvent: Set releases a single waiter and the event then
 * resets itself, and WaitOne returns false on timeout.
 */
using System.Threading;

namespace Common.Utils
{
    public class CustomAutoResetEvent : IAutoResetEvent
    {
        private readonly AutoResetEvent _autoEvent;

        public CustomAutoResetEvent(bool initialState = false)
        {
            _autoEvent = new AutoResetEvent(initialState);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            return _autoEvent.WaitOne(millisecondsTimeout);
        }

        public bool Set()
        {
            return _autoEvent.Set();
        }
    }
}
