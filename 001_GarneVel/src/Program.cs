/*
 * Starts the desktop app as one instance per user. Main validates library files, parses the
 * command line into activation arguments, and registers a per-user instance key. The first
 * instance handles toast redirects, listens for activations from later instances, and activates
 * itself on a pool thread; a later instance forwards its arguments to the first one and returns.
 * Background work sets up logging, checks native libraries and requests an update over RPC. A
 * reset event makes activation wait until the App object exists and is initialized, and quitting
 * shuts the app down and kills the process after one second.
 */
using Evritra.CertificateValidation;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.Config;
using GarneVel.InjectionObject;
using GarneVel.Utilities;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.ApplicationModel.Activation;
using Windows.Foundation.Collections;
using ElbeVo.Interfaces;
using Utilities;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel
{
    // For Serialize VantageActivationArgs between RPC channel
    public class VantageActivationArgs : Serialization<VantageActivationArgs>
    {
        /// <summary>
        /// Protocol or Launch when built from the command line, and ToastNotification when a toast
        /// is forwarded.
        /// </summary>
        public ActivationKind Kind { get; set; }
        public ApplicationExecutionState PreviousExecutionState { get; set; }
        public SplashScreen SplashScreen { get; set; }

        /// <summary>
        /// true means this is a launch/Activation send from VantageRpcRedirector process
        /// false means this is a redirect Activation send from other process or this is first instance 
        /// </summary>
        public bool IsRpcRedirectedLaunch { get; set; }

        /// <summary>
        /// The command-line words joined with spaces; set only for Launch.
        /// </summary>
        public string Arguments { get; set; }

        public string TileId { get; set; }

        /// <summary>
        /// Only Avalible for Toaster.
        /// </summary>
        public string Argument { get; set; }

        /// <summary>
        /// Only Avalible for Toaster.
        /// </summary>
        public ValueSet UserInput { get; set; }

        /// <summary>
        /// Only Avalible for Url.
        /// </summary>
        public Uri Uri { get; set; }
    }

    public class Program
    {
        /// <summary>
        /// Set once Main has created and initialized the App; OnActivated blocks on it so Activate
        /// never runs against a null _app.
        /// </summary>
        private static readonly ManualResetEventSlim UiReadyEvent = new ManualResetEventSlim(false);
        private static readonly ManualResetEventSlim UiRequiredEvent = new ManualResetEventSlim(false);

        private static App _app;
        private static VantageAppInstance _keyAppInstance;
        private static bool _isToastActivated;
        private static VantageActivationArgs _activationArgs;
        /// <summary>
        /// Plugin object supplied before startup; when it is set, BaiyingPlugin uses it instead of
        /// loading from disk and skips the certificate check.
        /// </summary>
        public static IBaiyingPlugin BaiyingView;
        [STAThread]
        public static void Main(string[] args)
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            VantageAPI.Instance.StartUpInfo.AppStartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // This check runs before anything else, and a failure ends the process through
            // OnQuitRequired.
            if (!CertValidatorHelper.Instance.ValidateVantageRpcLibFiles())
            {
                OnQuitRequired(null, null);
                return;
            }
            _activationArgs = GetActivationArgs(args);
            _keyAppInstance = VantageAppInstance.FindOrRegisterInstanceForKey(Environment.UserName);
            // Disposed in finally, so the instance's RPC server is stopped on every exit path,
            // including the early return of a later instance.
            var unregisterKeyInstance = new DisposeAction(() =>
            {
                _keyAppInstance.UnRegister();
            });
            try
            {

                // Raises the pool minimum to five worker threads per processor (40 on an
                // eight-core machine) and ten I/O threads, so the queued startup jobs and
                // activations start without waiting for the pool's gradual thread injection.
                ThreadPool.SetMinThreads(Environment.ProcessorCount * 5, 10);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    LogUtil.Logger.Setup("ElbeVo");
                    LogUtil.Logger.Info("ShellPerformanceLog: AppLaunch");
                    LogUtil.Logger.Info("root url:" + ConfigAgent.RouteRoot + ", CertPin:" + ConfigAgent.Config.CertPin);
                });
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (!CertValidatorHelper.Instance.ValidateNativeLibFiles())
                    {
                        OnQuitRequired(null, null);
                        return;
                    }
                    // check whether there are new updates
                    CheckUpdate();
                    
                });
                // Only the first instance checks whether the arguments belong to a toast and
                // subscribes to forwarded activations.
                if (_keyAppInstance.IsCurrentInstance)
                {
                    _isToastActivated = ToastRedirectHelper.RedirectToastMessageIfMatched(args);
                    SetupFirstInstanceEventHandlers();
                }

                // A matched toast has already been handed off, so this process quits. Otherwise
                // the first instance activates on a pool thread that waits for the UI, and a later
                // instance forwards its arguments and exits.
                if (_isToastActivated)
                {
                    OnQuitRequired(null, null);
                }
                else if (_keyAppInstance.IsCurrentInstance)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        OnActivated(_keyAppInstance, _activationArgs);
                    });
                }
                else
                {
                    _keyAppInstance.RedirectActivationTo(_activationArgs);
                    return;
                }

                RegisterHelper.DisableAutoHideInDefault();

                // The returned task is not awaited, so Main continues once the method reaches its
                // first pending await.
                BaiyingPlugin.Instance.InitializePlugin();
                _app = new App();
                _app.InitializeComponent();
                // Releases any OnActivated call waiting for the UI; it must come after
                // InitializeComponent.
                UiReadyEvent.Set();
                global::Utilities.ProcessUtil.KillElbeVoLauncher();
                _app.Run();
            }
            finally
            {
                unregisterKeyInstance?.Dispose();
            }
        }
        /// <summary>
        /// Fire-and-forget RPC request asking an update service to trigger an update; failures are
        /// only logged.
        /// </summary>
        private static void CheckUpdate()
        {
            Task.Run(() =>
            {
                var invocation = new Invocation<string, string, string>("Vantage.UpdateUI", "TriggerUpdate", "Baiying");
                var rpc = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                try
                {
                    rpc.MakeRequest(SerializeUtil.ToJson<Invocation<string, string, string>>(invocation));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("check update error: " + ex.Message);
                }
            });
        }

        private static void SetupFirstInstanceEventHandlers()
        {
            _keyAppInstance.Activated += OnActivated;
        }

        /// <summary>
        /// Shutdown is attempted on another task, but the process is killed after one second
        /// whether or not shutdown has finished.
        /// </summary>
        private static void OnQuitRequired(object sender, object args)
        {
            Task.Run(() =>
            {
                try
                {
                    _app?.Shutdown();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
            });
            Thread.Sleep(TimeSpan.FromSeconds(1));
            Process.GetCurrentProcess().Kill();
        }
        #pragma warning disable VSTHRD100
        /// <summary>
        /// Handles both this process's own launch and activations forwarded by later instances. It
        /// blocks until UiReadyEvent is set, then passes the arguments to the App, and logs any
        /// errors.
        /// </summary>
        private static void OnActivated(object sender, VantageActivationArgs args)
        #pragma warning restore VSTHRD100
        {
            try
            {
                UiRequiredEvent.Set();
                UiReadyEvent.Wait();
                _app.Activate(args);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        #pragma warning disable VSTHRD100
        private static void OnToastActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
        #pragma warning restore VSTHRD100
        {
            _keyAppInstance.RedirectActivationTo(new VantageActivationArgs
            {
                Kind = ActivationKind.ToastNotification,
                Argument = toastArgs.Argument,
                UserInput = toastArgs.UserInput
            });
        }

        private static VantageActivationArgs GetActivationArgs(string[] args)
        {
            VantageActivationArgs activationArgs = new VantageActivationArgs();
            var allundArgs = string.Join(" ", args);
            LogUtil.Logger.Info("arguments is " + allundArgs);
            if (Uri.TryCreate(allundArgs, UriKind.Absolute, out Uri uri))
            {
                activationArgs.Kind = ActivationKind.Protocol;
                activationArgs.Uri = uri;
            }
            else
            {
                activationArgs.Kind = ActivationKind.Launch;
                activationArgs.Arguments = allundArgs;
            }

            return activationArgs;
        }
    }
}
