/*
 * Runs an async delegate to completion and blocks the caller until it finishes, for code that
 * cannot await. Both overloads start the delegate on the default thread pool scheduler, unwrap the
 * inner task and wait on it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MultimediaAddin.ContractHandlers.Camera
{
    public static class AsyncHelper
    {

        private static readonly TaskFactory _myTaskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Blocking async wapper calling function
        /// </summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // GetResult rethrows the delegate's own exception rather than an AggregateException.
            return _myTaskFactory.StartNew<Task<TResult>>(func).Unwrap<TResult>().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocking async wapper calling function
        /// </summary>
        public static void RunSync(Func<Task> func)
        {
            _myTaskFactory.StartNew<Task>(func).Unwrap().GetAwaiter().GetResult();
        }
    }
}
