/*
 * Code-behind for a page shown when WebView2 fails: it fills the message text block with a
 * localized failure string and reports a page-view metric.
 */
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Resources;
using System.Threading;
using System.Windows.Controls;
using global::Features.Metrics.Helper;

namespace GarneVel.Views
{
    /// <summary>
    /// Interaction logic for WebView2ExceptionPage.xaml
    /// </summary>
    public partial class WebView2ExceptionPage : Page
    {
        public WebView2ExceptionPage()
        {
            InitializeComponent();

            ErrMsgTxtBlock.Text = GarneVel.Resources.Resources.WebView2ExceptionPage_FailedMsg;
            // Queued to the thread pool so metric delivery does not block the constructor's UI
            // thread.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateWebView2ExceptionPageViewMetrics());
            });
        }
    }
}
