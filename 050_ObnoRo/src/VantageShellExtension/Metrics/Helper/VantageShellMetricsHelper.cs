/*
 * Sends fire-and-forget telemetry for the dependency upgrading and failed pages. It covers two
 * PageView events and FeatureClick events for the failed page's TryAgain and Download buttons.
 * Each method returns at once and builds and sends its event on a thread-pool task, so no caller
 * awaits the send or sees its exceptions. Page-view events report zero duration, an empty context,
 * and an online status of 1 or 0 taken from the shared network monitor's last known state.
 */
using ObnoRo.Features.Metrics.Helper;
using ObnoRo.Features.Metrics.Models;
using ObnoRo.Features.Network;
using System.Threading.Tasks;

namespace VantageShellExtension.Metrics.Helper
{
    public sealed class VantageShellMetricsHelper
    {
        /// <summary>
        /// Read when each page-view task runs, not when the method is called, so the online status
        /// reflects the state at send time.
        /// </summary>
        private static INetworkMonitorService networkMonitorService = NetworkMonitorService.Instance;
        public static void SendDependencyUpgradingPageViewMetrics()
        {
            Task.Run(() =>
            {
                var PageViewMetrics = new PageViewMetrics();
                PageViewMetrics.PageName = "Vantage.DependencyUpgradingPage";
                PageViewMetrics.PageContext = string.Empty;
                PageViewMetrics.PageDuration = 0;
                PageViewMetrics.OnlineStatus = networkMonitorService.LastNetworkState ? 1 : 0;

                // The event type string has to match the payload: PageView here, FeatureClick for
                // the FeatureClickMetrics payloads.
                var metricsEvent = MetricsUtil.CreateMetricsEvent("PageView", PageViewMetrics.ToJsonObject());

                MetricsUtil.SendMetrics(metricsEvent);
            });
        }

        public static void SendDependencyFailedPageViewMetrics()
        {
            Task.Run(() =>
            {
                var PageViewMetrics = new PageViewMetrics();
                PageViewMetrics.PageName = "Vantage.DependencyFailedPage";
                PageViewMetrics.PageContext = string.Empty;
                PageViewMetrics.PageDuration = 0;
                PageViewMetrics.OnlineStatus = networkMonitorService.LastNetworkState ? 1 : 0;

                var metricsEvent = MetricsUtil.CreateMetricsEvent("PageView", PageViewMetrics.ToJsonObject());

                MetricsUtil.SendMetrics(metricsEvent);
            });
        }

        public static void SendDependencyTryAgainFeatureClickMetrics()
        {
            Task.Run(() =>
            {
                // ItemParent matches the PageName of the failed-page view event, so this click is
                // attributed to that page.
                FeatureClickMetrics FeatureClickMetrics = new FeatureClickMetrics
                {
                    ItemName = $"DependencyFailedPage.TryAgain",
                    ItemParent = "Vantage.DependencyFailedPage",
                    ItemValue = string.Empty
                };

                var metricsEvent = MetricsUtil.CreateMetricsEvent("FeatureClick", FeatureClickMetrics.ToJsonObject());

                MetricsUtil.SendMetrics(metricsEvent);
            });
        }

        public static void SendDependencyDownLoadFeatureClickMetrics()
        {
            Task.Run(() =>
            {
                // Uses the same parent as the TryAgain click; only ItemName tells the two buttons
                // apart.
                FeatureClickMetrics FeatureClickMetrics = new FeatureClickMetrics
                {
                    ItemName = $"DependencyFailedPage.Download",
                    ItemParent = "Vantage.DependencyFailedPage",
                    ItemValue = string.Empty
                };

                var metricsEvent = MetricsUtil.CreateMetricsEvent("FeatureClick", FeatureClickMetrics.ToJsonObject());

                MetricsUtil.SendMetrics(metricsEvent);
            });
        }
    }
}
