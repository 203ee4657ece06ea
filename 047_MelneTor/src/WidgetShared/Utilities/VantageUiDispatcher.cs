using System;
using System.Windows;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// Runs work on the UI thread of a window (the thread its web page's callbacks must be called on).
    /// </summary>
    public class VantageUiDispatcher
    {
        private readonly Window _window;

        public VantageUiDispatcher(Window window)
        {
            _window = window;
        }

        public T Invoke<T>(Func<T> work)
        {
            var dispatcher = _window?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? work() : dispatcher.Invoke(work);
        }
    }
}
