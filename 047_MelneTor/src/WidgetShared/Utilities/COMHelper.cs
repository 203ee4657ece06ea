using System;
using System.Reflection;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// Calls a JavaScript function the web page handed to a host object (a COM dispatch object) with one argument, on
    /// the page's UI thread; 0 when called, 1 when there is no function or the call failed.
    /// </summary>
    public class COMHelper
    {
        private readonly VantageUiDispatcher _dispatcher;

        public COMHelper(VantageUiDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public int InvokeJsCallBack(object callback, object data)
        {
            if (callback == null)
            {
                return 1;
            }

            return _dispatcher.Invoke(() =>
            {
                try
                {
                    callback.GetType().InvokeMember(string.Empty, BindingFlags.InvokeMethod, null, callback, new[] { data });
                    return 0;
                }
                catch (Exception)
                {
                    return 1;
                }
            });
        }
    }
}
