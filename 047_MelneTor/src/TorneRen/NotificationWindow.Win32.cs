/*
 * Adjusts the native frame of the notification window through Win32 and DWM calls. The
 * constructor's SourceInitialized handler calls ApplyDwmTransparentBorder and then
 * RemoveSystemMenuAndCaptionButtons, the first point where the window handle exists. Both methods
 * return early while the handle is still zero and swallow any exception. UpdateThemeBackground, in
 * the other part of the class, reuses DwmSetWindowAttribute and DWMWA_BORDER_COLOR to change the
 * border color with the theme.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TorneRen
{
    /// <summary>
    /// NotificationWindow Win32 API 相关功能
    /// </summary>
    public partial class NotificationWindow
    {
        // ==================== Win32 API 声明 ====================

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Each DWM attribute value is passed by reference with its size in bytes, and callers here
        /// do not check the returned HRESULT, so a rejected attribute fails silently.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        // DWM 属性常量
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_NCRENDERING_POLICY = 2;

        // DWM 值常量
        private const int DWMNCRP_DISABLED = 1;
        private const int DWMNCRP_ENABLED = 2;

        // 窗口样式常量
        private const int GWL_STYLE = -16;
        /// <summary>
        /// WS_CAPTION equals WS_BORDER | WS_DLGFRAME (0x00800000 | 0x00400000), so clearing
        /// WS_CAPTION also clears both of those bits.
        /// </summary>
        private const int WS_CAPTION = 0x00C00000;       // 标题栏
        private const int WS_BORDER = 0x00800000;        // 边框
        private const int WS_DLGFRAME = 0x00400000;      // 对话框边框
        private const int WS_THICKFRAME = 0x00040000;    // 可调整大小的边框
        private const int WS_SYSMENU = 0x00080000;       // 系统菜单
        private const int WS_MINIMIZEBOX = 0x00020000;   // 最小化按钮
        private const int WS_MAXIMIZEBOX = 0x00010000;   // 最大化按钮

        // SetWindowPos 标志
        private const uint SWP_NOSIZE = 0x0001;
        /// <summary>
        /// These are combined in RemoveSystemMenuAndCaptionButtons so that SetWindowPos only
        /// refreshes the frame, leaving the window's size, position, z-order and activation as they
        /// are.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        // ==================== 辅助方法 ====================

        /// <summary>
        /// 应用 DWM 属性（圆角与浅色边框）
        /// </summary>
        private void ApplyDwmTransparentBorder()
        {
            // The catch covers exceptions from the P/Invoke itself, such as a missing dwmapi.dll
            // or entry point, not error codes returned by DWM.
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                    return;

                // 1. 设置圆角偏好
                int preference = 2;
                // The three attributes are set one after another and no result is checked, so a
                // failure on one does not stop the later ones.
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
                    ref preference, sizeof(int));

                // 2. 设置边框色（尽量浅）
                int borderColor = unchecked((int)0xFFCCCCCC);

                // The unchecked cast above is needed because 0xFFCCCCCC is larger than
                // int.MaxValue, and it passes the same 32-bit pattern through.
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));

                // 3. 启用非客户端渲染
                int ncRenderingPolicy = DWMNCRP_ENABLED;
                DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref ncRenderingPolicy, sizeof(int));
            }
            catch
            {
                // 忽略 DWM API 错误
            }
        }

        /// <summary>
        /// 移除左上角版本号和右上角按钮（通过修改Win32窗口样式）
        /// </summary>
        private void RemoveSystemMenuAndCaptionButtons()
        {
            try
            {
                // The method reads the current style and clears the caption, system menu, sizing
                // frame and minimize/maximize bits. It writes the style back, then calls
                // SetWindowPos with SWP_FRAMECHANGED so Windows recalculates the non-client area;
                // without that the old frame can stay drawn.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                    return;

                // 1. 获取当前窗口样式
                int style = (int)WidgetShared.Utilities.NativeMethod.GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();

                // 2. 移除标题栏、系统菜单、可调整大小的边框和标题栏按钮
                style &=
                    ~WS_CAPTION &        // 移除标题栏
                    ~WS_SYSMENU &        // 移除系统菜单（左上角图标和文字）
                    ~WS_THICKFRAME &     // 移除可调整大小的边框
                    ~WS_MINIMIZEBOX &    // 移除最小化按钮
                    ~WS_MAXIMIZEBOX;     // 移除最大化按钮

                // 3. 写入新样式
                WidgetShared.Utilities.NativeMethod.SetWindowLongPtr(hwnd, GWL_STYLE, (IntPtr)style);

                // 4. 强制刷新
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            catch
            {
                // 忽略错误
            }
        }
    }
}
