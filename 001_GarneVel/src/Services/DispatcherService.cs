/*
 * Exposes the application's WPF dispatcher and forwards queued work to VantageUiDispatcher, so
 * callers behind IDispatcherService need not reference the application or the static helper. The
 * two void methods wrap the caller's action in a lambda with a null-conditional call, so a null
 * action becomes a no-op. The generic overload passes its delegate on unchanged.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Dependency;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GarneVel.Services
{
    public class DispatcherService : IDispatcherService
    {
        public Dispatcher Dispatcher
        {
            // Read on every access rather than cached, so it follows the current
            // Application.Current and throws if no application object exists.
            get
            {
                return Application.Current.Dispatcher;
            }
        }

        public void Run(Action action, Action cleanupAction = null, DispatcherPriority dispatcherPriority = DispatcherPriority.Normal)
        {
            VantageUiDispatcher.Run(() => {

                action?.Invoke();

            }, cleanupAction, dispatcherPriority);
        }

        public TResult Run<TResult>(Func<TResult> action, DispatcherPriority dispatcherPriority = DispatcherPriority.Normal) where TResult : class
        {
            return VantageUiDispatcher.Run(action, dispatcherPriority);
        }

        public Task RunAsync(Action action, DispatcherPriority dispatcherPriority = DispatcherPriority.Normal)
        {
            return VantageUiDispatcher.RunAsync(() => {
                action?.Invoke();
            }, dispatcherPriority);
        }
    }
}
