using System;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Runs the given action once, when disposed (the end of a using block).
    /// </summary>
    public class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }
}
