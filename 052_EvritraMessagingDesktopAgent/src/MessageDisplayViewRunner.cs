/*
 * Starts the WPF application of the UI assembly on its own STA thread and opens message windows on
 * further STA threads, all by reflection through the Application and Window wrappers. The first
 * GetInstance call builds the singleton, whose constructor starts the application thread.
 * ShowMessageWindow only starts a thread and does not wait for it. Failures inside these threads
 * are logged there and never reach the caller.
 */
using Evritra.Messaging.Desktop.Agent.Utilities.ReflectionLoading.Wrappers;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Reflection;
using System.Threading;

namespace Evritra.Messaging.Desktop.Agent
{
    /// <summary>
    /// Run desired view
    /// </summary>
    public class MessageDisplayViewRunner
    {
        /// <summary>
        /// Lazy makes construction, and so the application start, happen once even if several
        /// threads call GetInstance together.
        /// </summary>
        private static readonly Lazy<MessageDisplayViewRunner> Instance = new Lazy<MessageDisplayViewRunner>(() => new MessageDisplayViewRunner());

        private Application _application;

        private MessageDisplayViewRunner()
        {
            StartAppInstance();
        }

        public static MessageDisplayViewRunner GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Start displaying MessageDisplayView.
        /// </summary>
        public bool StartAppInstance()
        {
            Logger.Log(Logger.LogSeverity.Info, "Showing GUI window");
            bool success = false;

            try
            {
                success = CreateWpfApplicationInstance();
            }
            catch (Exception ex)
            {
                success = false;
                Logger.Log(ex, "Unable to show GUI window");
            }

            return success;
        }

        private bool CreateWpfApplicationInstance()
        {

            // Run blocks this thread for the life of the application's message loop, so it needs a
            // thread of its own.
            Thread t = new Thread(delegate ()
            {
                try
                {
                    var appType = Assembly.Load(Constants.MessageDisplayView.AssemblyName).GetType(Constants.MessageDisplayView.App);
                    _application = Application.GetInstance(appType);
                    _application.InitializeComponent();
                    _application.Run();
                }
                catch (ThreadAbortException ex)
                {
                    Logger.Log(ex, "Thread exception occured!");
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "Unable to run GUI window process");
                }
            });

            // WPF objects must be created on an STA thread, and the apartment state has to be set
            // before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            // True only means the thread started; load or run failures inside it are logged and
            // not returned.
            return true;
        }

        /// <summary>
        /// Sets MessageDisplayWindow resource and runs it
        /// </summary>
        public void ShowMessageWindow(string viewName)
        {
            Thread t = new Thread(delegate ()
            {
                try
                {
                    // If viewName is not a type in the UI assembly, GetType returns null and
                    // creating the window throws, which is logged below.
                    var window = new Window(Assembly.Load(Constants.MessageDisplayView.AssemblyName).GetType(viewName));
                    window.ShowDialog();                    
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "Exception occured while trying to create an instance of " + viewName);
                }
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }
}
