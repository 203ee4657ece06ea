/*
 * Runs work on the WPF UI thread through its Dispatcher, either awaitably with a Task or as void
 * or value-returning calls, with a priority that defaults to Normal.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

/// <summary>
/// Ui线程
/// </summary>
public interface IDispatcherService
{
     Dispatcher Dispatcher { get;} 
    
    Task RunAsync(Action action,
        DispatcherPriority dispatcherPriority = DispatcherPriority.Normal);

    void Run(Action action,
        Action cleanupAction = null,
        DispatcherPriority dispatcherPriority = DispatcherPriority.Normal);

    /// <summary>
    /// TResult is restricted to reference types.
    /// </summary>
    TResult Run<TResult>(Func<TResult> action, 
        DispatcherPriority dispatcherPriority = DispatcherPriority.Normal) where TResult : class;
}
