/*
 * Wraps one instance of a WPF application type loaded by reflection and calls its members by name
 * through InvokeMember. GetInstance creates it once and caches it in a static field; later calls
 * return that instance and ignore their appType argument. Each method first checks that the
 * instance and type are set and throws MissingMemberException if not.
 */
using System;
using System.Reflection;

namespace Evritra.Messaging.Desktop.Agent.Utilities.ReflectionLoading.Wrappers
{
    /// <summary>
    /// Application wrapper containing basic methods and properties used for application manipulation
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Member names resolved at run time; a name that does not match a public instance member
        /// makes InvokeMember throw.
        /// </summary>
        public static class Constants
        {
            public static class Methods
            {
                public static readonly string Run = "Run";
                public static readonly string Invoke = "Invoke";
                public static readonly string Shutdown = "Shutdown";
                public static readonly string InitializeComponent = "InitializeComponent";
            }

            public static class Properties
            {
                public static readonly string MainWindow = "MainWindow";
                public static readonly string Dispatcher = "Dispatcher";
            }
        }

        public static Application instance;

        private object _appInstance;
        private Type _appType;

        public static Application GetInstance(Type appType)
        {
            return instance ?? (instance = new Application(appType));
        }

        private Application(Type appType)
        {
            // Getting the loader forces its singleton to load the four WPF assemblies before the
            // application type is instantiated.
            var presentationFramework = WpfModuleLoader.GetInstance().PresentationFramework;
            _appType = appType;
            // Requires a public parameterless constructor on appType.
            _appInstance = Activator.CreateInstance(_appType);
        }

        /// <summary>
        /// Sets main window
        /// </summary>
        /// <param name="windowWraper">Window to set as main</param>
        public void SetMainWindow(Window windowWraper)
        {
            // Also requires the window wrapper to hold a live instance, e.g. one not yet passed to
            // Window.Cleanup.
            if (_appInstance == null || _appType == null || windowWraper.Instance == null)
            {
                throw new MissingMemberException("Member is missing for app wrapper");
            }

            _appType.InvokeMember(
                Constants.Properties.MainWindow, 
                BindingFlags.Instance 
                | BindingFlags.Public 
                | BindingFlags.SetProperty, 
                Type.DefaultBinder, 
                _appInstance, 
                new object[] {
                    windowWraper.Instance });
        }

        public int Run()
        {
            try
            {
                if (_appInstance == null || _appType == null)
                {
                    throw new MissingMemberException("Member is missing for app wrapper");
                }

                // WPF Run blocks until the application shuts down and returns its exit code, which
                // is cast here from object to int.
                return (int)_appType.InvokeMember(
                    Constants.Methods.Run,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                    Type.DefaultBinder,
                    _appInstance,
                    null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// MessageDisplayViewRunner calls this before Run on the same STA thread.
        /// </summary>
        public void InitializeComponent()
        {
            if (_appInstance == null || _appType == null)
            {
                throw new MissingMemberException("Member is missing for app wrapper");
            }

            _appType.InvokeMember(
                Constants.Methods.InitializeComponent,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                _appInstance,
                null);
        }

        /// <summary>
        /// Wrapper for App.Dispatcher.Invoke
        /// </summary>
        /// <param name="action">Action to be invoked</param>
        public void DispatcherInvoke(Action action)
        {
            if (_appInstance == null || _appType == null)
            {
                throw new MissingMemberException("Member is missing for app wrapper");
            }

            // Reads the Dispatcher property first, then calls Invoke on it with the action as the
            // single argument; Dispatcher.Invoke runs the action on the application's UI thread
            // and returns once it finishes.
            var dispatcher = _appType.InvokeMember(
                Constants.Properties.Dispatcher,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                Type.DefaultBinder,
                _appInstance,
                null);
            dispatcher.GetType().InvokeMember(
                Constants.Methods.Invoke,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                dispatcher,
                new object[] { action});
        }

        /// <summary>
        /// Shutdown ends the message loop, which lets the Run call above return; from other threads
        /// call it through DispatcherInvoke, since WPF objects reject calls from threads that do
        /// not own them.
        /// </summary>
        public void Shutdown()
        {
            if (_appInstance == null || _appType == null)
            {
                throw new MissingMemberException("Member is missing for app wrapper");
            }

            _appType.InvokeMember(
                Constants.Methods.Shutdown,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                _appInstance,
                null);
        }
    }
}
