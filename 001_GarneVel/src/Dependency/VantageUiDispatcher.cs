using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GarneVel.Dependency
{
    public delegate void UiDispatcherAction();

    /// <summary>
    /// Runs code on the app's UI thread: Run waits for it (directly when already on that thread; the cleanup runs after
    /// it, also on failure), RunAsync returns the task of the queued call.
    /// </summary>
    public static class VantageUiDispatcher
    {
        public static void Run(UiDispatcherAction action, Action cleanupAction = null, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            void Invoke()
            {
                try
                {
                    action();
                }
                finally
                {
                    cleanupAction?.Invoke();
                }
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                Invoke();
            }
            else
            {
                dispatcher.Invoke(Invoke, priority);
            }
        }

        public static TResult Run<TResult>(Func<TResult> action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action, priority);
        }

        public static Task RunAsync(UiDispatcherAction action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(() => action(), priority).Task;
        }
    }
}
