// Stand-in for the WebView2 runtime: the WinForms control. EnsureCoreWebView2Async makes its browser (in the given
// environment, or a default one) and raises CoreWebView2InitializationCompleted on the control's thread. Nothing is
// drawn.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Task _initialization;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_initialization != null)
                return _initialization;
            var context = SynchronizationContext.Current;
            var done = new TaskCompletionSource<bool>();
            _initialization = done.Task;
            (environment != null ? Task.FromResult(environment) : CoreWebView2Environment.CreateAsync()).ContinueWith(t =>
            {
                void Complete(object state)
                {
                    Exception error = t.Exception?.InnerException;
                    if (error == null)
                        CoreWebView2 = new CoreWebView2(t.Result);
                    CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(error));
                    if (error != null)
                    {
                        done.SetException(error);
                        return;
                    }
                    done.SetResult(true);
                }

                // On the control's own thread: Mono's WinForms context can hand a post to another UI thread's loop.
                if (IsHandleCreated)
                    BeginInvoke((Action)(() => Complete(null)));
                else if (context != null)
                    context.Post(Complete, null);
                else
                    Complete(null);
            }, TaskScheduler.Default);
            return _initialization;
        }
    }
}
