using System;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Runs an action when disposed (once), so cleanup can be written as a using block.
    /// </summary>
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            System.Threading.Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}
