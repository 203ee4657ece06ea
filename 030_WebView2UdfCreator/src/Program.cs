/*
 * Creates a WebView2 user data folder at each path given on the command line by starting the
 * browser runtime there once. Each path is handled on its own STA thread that shows a hidden form,
 * hosts a WebView2 control and runs a message loop until initialization succeeds or fails. The
 * calling thread blocks on a shared event, and any recorded exception is rethrown to Main, which
 * swallows it.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebView2UdfCreator
{
    internal class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Because the try surrounds the loop, the first failing path ends processing of
                // any later paths.
                foreach (var arg in args)
                {
                    CreateWebView2Udf(arg);
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void CreateWebView2Udf(string udfPath)
        {
            Exception error = null;

            // The worker sets this event when it finishes or fails, so WaitOne below can return.
            using (var reset = new ManualResetEvent(false))
            {
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        using (var form = new Form())
                        {
                            // The form is shown so the control has a window to attach to, while
                            // these settings keep it out of sight.
                            form.Width = 0;
                            form.Height = 0;
                            form.ShowInTaskbar = false;
                            form.WindowState = FormWindowState.Minimized;
                            form.FormBorderStyle = FormBorderStyle.None;
                            form.ShowIcon = false;
                            form.Show();

                            using (var webview = new WebView2())
                            {
                                webview.Parent = form;

                                // Records any failure, releases the waiting caller and ends the
                                // message loop, letting the using blocks dispose the control and
                                // form.
                                webview.CoreWebView2InitializationCompleted += (s, e) =>
                                {
                                    if (!e.IsSuccess)
                                    {
                                        error = e.InitializationException;
                                    }

                                    reset.Set();
                                    Application.ExitThread();
                                };

                                // The environment is created without blocking; its continuation
                                // runs on this thread once the message loop below is running.
                                CoreWebView2Environment.CreateAsync(null, udfPath, null).ContinueWith(t =>
                                {
                                    if (t.IsFaulted || t.IsCanceled)
                                    {
                                        // A fault keeps its innermost exception; a cancellation
                                        // has none, so a TaskCanceledException is created instead.
                                        error = t.Exception?.GetBaseException() ?? new TaskCanceledException(t);
                                        reset.Set();
                                        Application.ExitThread();
                                        return;
                                    }
                                    // Passing this environment makes the control use the folder at
                                    // udfPath.
                                    webview.EnsureCoreWebView2Async(t.Result);
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                                // Blocks until Application.ExitThread is called on this thread.
                                Application.Run();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        reset.Set();
                    }
                }));
                // The WinForms form and the WebView2 control are created on this thread, and they
                // need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                reset.WaitOne();
                if (error != null)
                {
                    // The original failure is kept as the inner exception.
                    throw new Exception("WebView2 Initialize fail", error);
                }
            }
        }
    }
}
