/*
 * Starts the widget process. It parses the command line, keeps a single running instance (or
 * replaces existing ones when Restart is set), checks the required entry and its local UI
 * resources, starts background services, and runs the WidgetForm message loop. Every early-exit
 * path waits 300 ms, stops ContractPerformance and kills its own process. Event registration,
 * entry recording and the RPC server start on a thread-pool task that runs alongside form
 * creation. When the form loop ends, it unregisters events unless another session still runs the
 * widget, releases the single-instance state, marks the status Closed and kills itself.
 */
using CommandLine;
using ObnoRo.Features.Metrics.Helper;
using ObnoRo.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evritra.VantageService.Utilities;
using WidgetShared;
using WidgetShared.Utilities;

namespace ObnoRo
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Measures startup time from here until just before Application.Run, and logs it
            // there.
            Stopwatch exeStopWatch;
            exeStopWatch = Stopwatch.StartNew();
            // Installed before any other startup work, so exceptions thrown later in Main reach
            // the handlers.
            SetupUnhandledExceptionHandling();

            LogUtil.Logger.Setup("ObnoRo");
            LogUtil.Logger.Info($"ObnoRo Start. version: {Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString()}");

            // Built from the untrimmed arguments; the same string is logged and also passed to
            // WidgetForm.
            var para = string.Join(" ", args);
            LogUtil.Logger.Info($"ObnoRo Start para: {para}");

            // Trimming each token keeps stray surrounding whitespace from breaking option-name
            // matching in the parser.
            args = args.Select(arg => arg.Trim()).ToArray();
            var optionResult = Parser.Default.ParseArguments<Options>(args);
            // Value is passed even when parsing failed, in which case it is null.
            AmoAgent.GetInstance().IsLaunchedByAmoHotKey = CommandLineHelper.IsLaunchedByAmoHotKey(optionResult.Value);
            AmoAgent.GetInstance().StartupVerification();

            // With Restart, this process stops existing instances and carries on without calling
            // SingleInstanceManager.Start. The 300 ms delay gives those instances time to exit.
            if (optionResult.Value?.Restart == true)
            {
                LogUtil.Logger.Info($"Restart widget, and close exist instances");
                SingleInstanceManager.StopExistInstances();
                // sleep for exist widget exit
                Task.Delay(300).Wait();
            }
            else
            {
                // A false result means another instance already runs; that instance is brought
                // forward and this process ends.
                if (!SingleInstanceManager.Start())
                {
                    SingleInstanceManager.ShowFirstInstance();
                    Task.Delay(300).Wait();
                    ContractPerformance.Stop();
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }

            // The AMO switch is honored only if AmoAgent, after StartupVerification, also reports
            // IsAmo; otherwise the process exits.
            if (optionResult.Value?.AMO == true && !AmoAgent.GetInstance().IsAmo)
            {
                LogUtil.Logger.Info($"AMO is in command line but Amo hypythesis is false. so quit");
                Task.Delay(300).Wait();
                ContractPerformance.Stop();
                Process.GetCurrentProcess().Kill();
                return;
            }

            if (optionResult.Value?.AMO == true)
            {
                AmoAgent.GetInstance().IsStartWithAmoParam = true;
            }

            // entry is required option
            if (string.IsNullOrEmpty(optionResult.Value?.Entry))
            {
                // Errors lists the parser's reasons. When parsing succeeded but Entry is an empty
                // string, the list is empty and nothing is logged.
                foreach (var error in optionResult.Errors)
                {
                    LogUtil.Logger.Error($"Parameter is not correct. Error: {error.ToString()}");
                }
                Task.Delay(300).Wait();
                ContractPerformance.Stop();
                Process.GetCurrentProcess().Kill();
                return;
            }

            // continue if the required entry is exist
            if (!WidgetHostUiHelper.GetInstance().IsUiResourceOk(optionResult.Value?.Entry))
            {
                LogUtil.Logger.Error($"Local UI resource is not completed. Entry: {optionResult.Value?.Entry}");
                Task.Delay(300).Wait();
                ContractPerformance.Stop();
                Process.GetCurrentProcess().Kill();
                return;
            }

            // Start Baiying client if it is not running
            BaiyingInstallationHelper.StartBaiyingIfNotRunning();
            WebUIUpdateHelper.GetInstance().TriggerUpdate();
            DarkModeManager.InitDarkMode();

            // The exit handler sets WidgetApp.IsShuttingDown so other code can tell the message
            // loop is ending.
            Application.ApplicationExit += Application_ApplicationExit;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Set before Application.Run creates any window, so every window of the process uses
            // per-monitor DPI awareness.
            NativeMethod.SetProcessDpiAwareness(NativeMethod.PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);

            // run async to save time
            Task.Run(() =>
            {
                // To be compatible with Baiying app
                TriggerRegisterSpecificEventHelper.TriggerRegister();
                // Nothing waits for this task. Entry recording, RPC server start and the AMO
                // metric can therefore finish before or after the form appears.
                ILocalSettingsManager localSettingsManager = new LocalSettingsManager();
                localSettingsManager.RecordEntry(optionResult.Value?.Entry);
                WidgetHostRpcHelper.Instance.StartRpcServer();
                if (optionResult.Value?.AMO == true)
                {
                    WidgetStatusMetricsHelper.SendAmoActionMetrics(WidgetActionType.Enable);
                }
            });

            exeStopWatch.Stop();
            LogUtil.Logger.Info($"-=-=-= before run form. consume: {exeStopWatch.ElapsedMilliseconds}ms");
            // Blocks until the main form's message loop ends; everything after it is the shutdown
            // sequence.
            Application.Run(new WidgetForm(optionResult.Value, para));
            ContractPerformance.Stop();
            // Unregistration is skipped while another session still runs the widget, so the
            // registrations stay in place for that instance.
            if (!SingleInstanceManager.IsStillRunningInOtherSession())
            {
                TriggerRegisterSpecificEventHelper.TriggerUnregister();
            }
            SingleInstanceManager.Stop();
            ((ILocalSettingsManager)new LocalSettingsManager()).SetStatus(LocalEnum.WidgetStatus.Closed);
            // Pauses briefly after the status write, then ends with a hard kill instead of
            // returning from Main.
            Thread.Sleep(300);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            WidgetApp.IsShuttingDown = true;
        }

        /// <summary>
        /// All three handlers only log through RecordUnhandledException; none of them changes how
        /// the exception is otherwise handled.
        /// </summary>
        private static void SetupUnhandledExceptionHandling()
        {
            // Add the event handler for handling non-UI thread exceptions to the event.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => { RecordUnhandledException(args.ExceptionObject as Exception, "AppDomain.CurrentDomain.UnhandledException"); };
            // Add the event handler for handling unobserved task exceptions to the event.
            TaskScheduler.UnobservedTaskException += (sender, args) => { RecordUnhandledException(args.Exception, "TaskScheduler.UnobservedTaskException"); };
            // Add the event handler for handling UI thread exceptions to the event.
            Application.ThreadException += (sender, e) => { RecordUnhandledException(e.Exception, "Application.ThreadException"); };
        }

        /// <summary>
        /// Logs only the message, without a stack trace. A non-Exception ExceptionObject becomes
        /// null here, which leaves the message part empty.
        /// </summary>
        private static void RecordUnhandledException(Exception e, string unhandledExceptionType)
        {
            LogUtil.Logger.Error(
                "Unexpected Error Occurred: "+ unhandledExceptionType +", " +
                "The following exception occurred:\n\n" +
                e?.Message);
        }
    }
}
