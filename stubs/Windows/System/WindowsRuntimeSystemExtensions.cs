// Stand-in for System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime): tasks as WinRT async
// operations, and awaiting an operation.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new AsyncOperation<TResult>(source);

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => ((AsyncOperation<TResult>)source).Task.GetAwaiter();
    }
}
