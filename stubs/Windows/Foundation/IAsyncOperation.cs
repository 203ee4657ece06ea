// Stand-in for WinRT Windows.Foundation.IAsyncOperation: an operation that completes with a result; awaited through
// System.WindowsRuntimeSystemExtensions.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        public Task<TResult> Task { get; }
    }
}
