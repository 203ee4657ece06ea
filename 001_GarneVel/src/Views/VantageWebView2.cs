/*
 * Subclasses the WPF WebView2 control so that, once Destroy is called, focus-gained window
 * messages are dropped instead of reaching the base handler, while every other message is still
 * forwarded.
 */
using System;
using Evritra.VantageService.Utilities;
using Microsoft.Web.WebView2.Wpf;

namespace GarneVel.Views
{
    public class VantageWebView2 : WebView2
    {
        
        // Message sent to a window after it has gained the keyboard focus
        private const int WMSETFOCUS = 0x0007;

        private bool _isDestroyed;
        
        public void Destroy()
        {
            // One-way switch: nothing clears it, so focus messages stay suppressed for the rest of
            // the control's life.
            _isDestroyed = true;
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            IntPtr arg;
            try
            {
                if (msg == WMSETFOCUS && _isDestroyed)
                {
                    // ignore the message
                }
                else
                {
                    arg = base.WndProc(hwnd, msg, wParam, lParam, ref handled);
                    return arg;
                }
            }
            catch (Exception arg2)
            {
                LogUtil.Logger.Error($"Exception while VantageWebView2.WndProc. ErrMsg: {arg2.Message}");
            }
            // Reached for a suppressed focus message or after the base handler threw; handled
            // keeps its incoming value.
            arg = IntPtr.Zero;
            return arg;
        }          
    }
}
