/*
 * Gives each user one running instance by naming an RPC server after the package family name, the
 * given key and a fixed identifier. The instance whose server starts becomes the current one and
 * accepts activation requests, and other instances use the same name as a client to forward their
 * arguments. Requests from a different package are ignored, and the rest are raised through the
 * Activated event on a pool thread.
 */
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.WinRTHelper;
using System;
using System.Diagnostics;
using System.Threading;
using GarneVel.Utilities;

namespace GarneVel
{
    internal class VantageAppInstance
    {
        private readonly string _key;
        private readonly RpcServer _server;
        private readonly string _thisPfn;

        private VantageAppInstance(string key)
        {
            _thisPfn = WinRtUtil.GetPackageFamilyName((uint)Process.GetCurrentProcess().Id);
            _key = _thisPfn + "." + key + "." + "6AA96757-7118-4595-B4A2-9CCB7CCDBBD9";
            _server = new RpcServer(_key);
            // The result of Start decides IsCurrentInstance, and Program treats false as another
            // instance already running.
            IsCurrentInstance = _server.Start(ActivationRedirected);
        }
        /// <summary>
        /// Returns true with an empty response on every path. Launch requests are marked as
        /// redirected, and protocol URIs that match a toast are consumed here without raising
        /// Activated.
        /// </summary>
        private bool ActivationRedirected(string request, out string response, uint callerPid)
        {
            response = string.Empty;
            var senderPfn = WinRtUtil.GetPackageFamilyName(callerPid);

            if (_thisPfn != senderPfn)
            {
                //do not accept
                return true;
            }

            var args = VantageActivationArgs.FromJson(request);

            if (args.Kind == Windows.ApplicationModel.Activation.ActivationKind.Launch)
            {
                args.IsRpcRedirectedLaunch = true;
            }
            //CHECK TOAST REDIRECT
            if (args.Kind == Windows.ApplicationModel.Activation.ActivationKind.Protocol && args.Uri != null)
            {
                //if we detect a protocol bound to a toast, we consume this locally.
                if (ToastRedirectHelper.RedirectToastMessageIfMatched(new[] { args.Uri.ToString() }))
                {
                    return true;
                }
            }
            // Raising the event on a pool thread lets the handler block, as OnActivated does while
            // waiting for the UI, without holding up the RPC reply.
            ThreadPool.QueueUserWorkItem(_ =>
                Activated?.Invoke(this, args));
            return true;
        }

        public bool IsCurrentInstance { get; }

        public event EventHandler<VantageActivationArgs> Activated;

        public void RedirectActivationTo(VantageActivationArgs activatedEventArgs)
        {
            try
            {
                var client = new GarneVel.RpcClient(_key);
                client.MakeRequest(activatedEventArgs.ToJson());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Stops the server on a pool thread and waits one second; if Stop has not returned by
        /// then, the process is killed.
        /// </summary>
        public void UnRegister()
        {
            var waiter = new ManualResetEventSlim(false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                _server.Stop();
                waiter.Set();
            });
            if (!waiter.Wait(TimeSpan.FromSeconds(1)))
            {
                LogUtil.Logger.Fatal("Stopping RpcServer timed out for 1 second, killing process now!");
                Thread.Sleep(100);
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Always builds a new object; whether it is the first instance is reported by
        /// IsCurrentInstance.
        /// </summary>
        public static VantageAppInstance FindOrRegisterInstanceForKey(string key)
        {
            return new VantageAppInstance(key);
        }
    }
}
