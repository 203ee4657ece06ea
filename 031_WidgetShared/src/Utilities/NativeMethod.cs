using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// The Windows calls of the widget host. Off Windows (Mono) user32 and shcore are absent: each wrapper then
    /// answers as the call does when it fails (0, or E_FAIL), and the host goes on.
    /// </summary>
    public static class NativeMethod
    {
        public enum PROCESS_DPI_AWARENESS
        {
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2,
        }

        private const int E_FAIL = unchecked((int)0x80004005);

        [DllImport("shcore.dll", EntryPoint = "SetProcessDpiAwareness")]
        private static extern int SetProcessDpiAwarenessNative(PROCESS_DPI_AWARENESS value);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessageNative(string message);

        [DllImport("user32.dll", EntryPoint = "SendNotifyMessageW")]
        private static extern int SendNotifyMessageNative(IntPtr hWnd, uint msg, int wParam, int lParam);

        public static int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS value)
        {
            return Call(() => SetProcessDpiAwarenessNative(value), E_FAIL);
        }

        /// <summary>
        /// Registers the message named by the format and its argument.
        /// </summary>
        public static int RegisterWindowMessage(string format, params object[] args)
        {
            return Call(() => RegisterWindowMessageNative(string.Format(format, args)), 0);
        }

        public static int SendNotifyMessage(IntPtr hWnd, uint msg, int wParam, int lParam)
        {
            return Call(() => SendNotifyMessageNative(hWnd, msg, wParam, lParam), 0);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtrNative(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtrNative(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            return Call(() => GetWindowLongPtrNative(hWnd, nIndex), IntPtr.Zero);
        }

        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            return Call(() => SetWindowLongPtrNative(hWnd, nIndex, dwNewLong), IntPtr.Zero);
        }

        private static T Call<T>(Func<T> call, T failed)
        {
            try
            {
                return call();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LogUtil.Logger.Warn("NativeMethod: " + ex.Message);
                return failed;
            }
        }
    }
}
