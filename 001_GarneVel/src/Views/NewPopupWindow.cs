/*
 * Shows one popup hosting a caller-supplied WebView2 at a given URI, held in a static window that
 * all instances share. Closing the popup only hides it and clears InitStatus, so the next
 * construction loads it again.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Windows;

namespace GarneVel.Views
{
    public sealed class NewPopupWindow : Window
    {
        private static Window window = new Window();
        private static readonly Object obj = new Object();
        private static Boolean InitStatus = false;

        private Microsoft.Web.WebView2.Wpf.WebView2 NewwebView2;

        public static Boolean IsWindowInitliaized { get{ return InitStatus; } }

        public NewPopupWindow(String uri, Microsoft.Web.WebView2.Wpf.WebView2 web)
        {
            if (!InitStatus)
            {
                NewwebView2 = web;
                window.Title = "示例服务";
                window.Content = NewwebView2;

                window.Closing += new CancelEventHandler(NewWindowClose);

                Uri input_uri = new Uri(uri);
                NewwebView2.Source = input_uri;
                InitStatus = true;
                window.Show();
            }
            else
            {
                // The popup is already loaded, so it is only restored from minimized and shown.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Show();
            }
        }

        public void ActiveWindow(Object sender, Object e)
        {
            // Events whose argument is "main" are ignored.
            if (e.ToString() == "main")
            {
                return;
            }
            window.Activate();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Show();
        }

        public void CloseWindow(Object sender, Object e)
        {
            // Once the Closing handler is attached, this only hides the window.
            window.Close();
        }

        void NewWindowClose(object sender, CancelEventArgs e)
        {
            InitStatus = false;
            window.Hide();

            // Cancelling keeps the static window reusable, because a closed WPF window cannot be
            // shown again.
            e.Cancel = true;

        }
    }
}
