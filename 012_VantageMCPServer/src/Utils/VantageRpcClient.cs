/*
 * Runs one RPC request on a thread-pool thread and reports back through callbacks.
 * MakeRequestAsync returns at once. The worker calls the shared static client and forwards each
 * progress message, then calls the success callback with the response or the error callback with
 * the exception message. A ManualResetEvent is set when the worker finishes, and WaitForCompletion
 * blocks on it. Cancel sets a flag that makes both callbacks given to the RPC client return
 * Canceled.
 */
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Diagnostics;
using System.Threading;

namespace VantageMCPServer.Utils
{
    public sealed class VantageRpcClient
    {
        /// <summary>
        /// One client, built with a fixed identifier string, is shared by every instance.
        /// </summary>
        private static readonly GarneVel.RpcClient RpcClient =
            new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        private bool _cancel = false;
        public void MakeRequestAsync(string request, Action<string> successCallback, Action<string> errorCallback,
            Func<string, GarneVel.RpcCommon.RpcCallbackResult> progressCallback)
        {
            string response = null;
            string errorMsg = null;
            var timer = new Stopwatch();
            timer.Start();
            // Cleared for each request, so a Cancel from an earlier request does not stop this
            // one.
            _cancel = false;
            ThreadPool.QueueUserWorkItem((context) =>
            {
                try
                {
                    _taskRunning.Reset();
                    response = RpcClient.MakeRequest(request,
                        callbackData =>
                        {
                            if (_cancel)
                            {
                                return GarneVel.RpcCommon.RpcCallbackResult.Canceled;
                            }

                            // The progress callback's own return value is ignored; Succeeded is
                            // reported unless Cancel was called.
                            progressCallback(callbackData);
                            return GarneVel.RpcCommon.RpcCallbackResult.Succeeded;
                        },
                        () =>
                        {
                            if (_cancel)
                            {
                                return GarneVel.RpcCommon.RpcCallbackResult.Canceled;
                            }

                            return GarneVel.RpcCommon.RpcCallbackResult.Succeeded;
                        });
                    // This call sits inside the try, so an exception thrown by the success
                    // callback itself also ends in the error callback.
                    successCallback(response);
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    Logger.Error(errorMsg);
                    errorCallback(e.Message);
                }
                finally
                {
                    // Set in finally, so WaitForCompletion returns after failure as well as
                    // success.
                    _taskRunning.Set();
                }
                timer.Stop();
            });
        }

        /// <summary>
        /// Starts unsignaled, so a wait blocks until the worker finishes.
        /// </summary>
        private ManualResetEvent _taskRunning = new ManualResetEvent(false);
        public void Cancel()
        {
            _cancel = true;
        }
        public void WaitForCompletion()
        {
            _taskRunning.WaitOne();
        }
    }
}
