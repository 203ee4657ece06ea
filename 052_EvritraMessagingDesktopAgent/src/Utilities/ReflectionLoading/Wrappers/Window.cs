/*
 * Wraps one WPF window created by reflection from a type and calls Show, ShowDialog, Close and
 * Dispatcher.Invoke on it by name. The window object is created in the constructor, so it belongs
 * to the constructing thread, which must be STA. Cleanup closes it and clears the fields, after
 * which every other method throws MissingMemberException.
 */
using System;
using System.Reflection;

namespace Evritra.Messaging.Desktop.Agent.Utilities.ReflectionLoading.Wrappers
{
    /// <summary>
    /// Window wrapper containing basic methods and properties used for window manipulation
    /// </summary>
    public class Window
    {
        private Type _windowType;

        public static class Constants
        {
            public static class Methods
            {
                public static readonly string Show = "Show";
                public static readonly string Close = "Close";
                public static readonly string Invoke = "Invoke";
                public static readonly string ShowDialog = "ShowDialog";
            }

            public static class Properties
            {
                public static readonly string Dispatcher = "Dispatcher";
            }
        }

        public Window(Type windowType)
        {
            _windowType = windowType;
            // Throws when windowType is null or has no public parameterless constructor;
            // MessageDisplayViewRunner catches and logs that.
            Instance = Activator.CreateInstance(_windowType);
        }

        /// <summary>
        /// Internal so Application.SetMainWindow can pass the raw object to the MainWindow setter.
        /// </summary>
        internal object Instance { get; private set; }

        public void Show()
        {
            if (_windowType == null || Instance == null)
            {
                throw new MissingMemberException("Missing member for Window wrapper");
            }

            _windowType.InvokeMember(
                Constants.Methods.Show,
                BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                Instance,
                null);
        }

        /// <summary>
        /// ShowDialog blocks the calling thread until the window closes, which is why
        /// MessageDisplayViewRunner calls it on a dedicated thread.
        /// </summary>
        public void ShowDialog()
        {
            if (_windowType == null || Instance == null)
            {
                throw new MissingMemberException("Missing member for Window wrapper");
            }

            _windowType.InvokeMember(
                Constants.Methods.ShowDialog,
                BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                Instance,
                null);
        }

        public void Close()
        {

            if (_windowType == null || Instance == null)
            {
                throw new MissingMemberException("Missing member for Window wrapper");
            }

            _windowType.InvokeMember(
                Constants.Methods.Close,
               BindingFlags.InvokeMethod,
               Type.DefaultBinder,
               Instance,
               null);
        }

        /// <summary>
        /// Wrapper for App.Dispatcher.Invoke
        /// </summary>
        /// <param name="action">Action to be invoked</param>
        public void DispatcherInvoke(Action action)
        {
            if (_windowType == null || Instance == null)
            {
                throw new MissingMemberException("Missing member for Window wrapper");
            }

            // Same two-step call as Application.DispatcherInvoke: read Dispatcher, then Invoke the
            // action on the window's own thread and wait for it to finish.
            var dispatcher = _windowType.InvokeMember(
                Constants.Properties.Dispatcher,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                Type.DefaultBinder,
                Instance,
                null);
            dispatcher.GetType().InvokeMember(
                Constants.Methods.Invoke,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                Type.DefaultBinder,
                dispatcher,
                new object[] { action });
        }

        /// <summary>
        /// Closes only once: after the fields are cleared, a second Cleanup does nothing.
        /// </summary>
        public void Cleanup()
        {
            if (Instance != null)
            {
                // Close runs before the fields are cleared because it checks them and needs
                // Instance to call on.
                Close();
                Instance = null;
                _windowType = null;
            }
        }
    }
}
