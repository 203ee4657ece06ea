using System.Reflection;
using System.Windows;

namespace GarneVel.Utilities.COM
{
    /// <summary>
    /// Calls a JavaScript function the web UI handed to a host object (a COM IDispatch proxy) on the UI thread.
    /// Returns 0 when the call went through, 1 when the callback is missing or the call threw.
    /// </summary>
    public static class COMHelper
    {
        public static int InvokeJsCallBack(object jsCallback, params object[] args)
        {
            if (jsCallback == null)
            {
                return 1;
            }
            try
            {
                void Invoke() => jsCallback.GetType().InvokeMember(string.Empty, BindingFlags.InvokeMethod, null, jsCallback,
                    args ?? new object[] { null });
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    Invoke();
                }
                else
                {
                    dispatcher.Invoke(Invoke);
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error("InvokeJsCallBack failed: " + ex.Message);
                return 1;
            }
        }
    }
}
