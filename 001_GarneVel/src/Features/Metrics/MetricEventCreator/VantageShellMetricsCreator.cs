/*
 * Builds MetricEvent objects for the dependency install and failure screens and the WebView pages.
 * Each one pairs a fixed event name with a metrics model and "LogEvent". Page-view events read the
 * shared network monitor to fill in OnlineStatus. Several click events are marked enforced, and
 * MetricPacker's merged packing logs enforced events as unsupported while still packing them.
 */
using Features.Metrics.Models;
using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.Models;
using GarneVel.Features.Network;
namespace GarneVel.Features.Metrics.MetricEventCreator
{
    public sealed class VantageShellMetricsCreator
    {
        /// <summary>
        /// Bound once when the class initializes and shared by every page-view method below.
        /// </summary>
        private static INetworkMonitorService networkMonitorService = NetworkMonitorService.Instance;

        #region PageView/FeatureClick/ItemView

        internal static MetricEvent CreateDependencyUpgradingPageViewMetrics()
        {
            // "!= false" counts anything other than false as online. If LastNetworkAvailable is
            // nullable, an unknown (null) state gives 1, and only a known false gives 0.
            var pageViewMetrics = new PageViewMetrics()
            {
                PageName = "Vantage.DependencyUpgradingPage",
                PageContext = string.Empty,
                PageDuration = 0,
                OnlineStatus = networkMonitorService.LastNetworkAvailable != false ? 1 : 0,
            };

            // isEnforced is passed as false explicitly, while several creators below leave it to
            // the constructor's default.
            return new MetricEvent(
                "PageView",
                pageViewMetrics,
                "LogEvent",
                isEnforced: false);
        }

        internal static MetricEvent CreateWebViewRuntimeInstallPageViewMetrics()
        {
            // Unlike the other page names here, this one has no "Vantage." prefix, so it is
            // reported under exactly this string.
            var pageViewMetrics = new PageViewMetrics()
            {
                PageName = "WebviewRuntimeInstallPage",
                PageContext = string.Empty,
                PageDuration = 0,
                OnlineStatus = networkMonitorService.LastNetworkAvailable != false ? 1 : 0,
            };

            return new MetricEvent(
                "PageView",
                pageViewMetrics,
                "LogEvent");
        }

        internal static MetricEvent CreateDependencyFailedPageViewMetrics(string context)
        {
            // The caller's context goes straight into PageContext, so a null context is passed
            // through unchanged.
            var pageViewMetrics = new PageViewMetrics()
            {
                PageName = "Vantage.DependencyFailedPage",
                PageContext = context,
                PageDuration = 0,
                OnlineStatus = networkMonitorService.LastNetworkAvailable != false ? 1 : 0,
            };

            return new MetricEvent(
                "PageView",
                pageViewMetrics,
                "LogEvent");
        }

        internal static MetricEvent CreateWebView2ExceptionPageViewMetrics()
        {
            // PageContext is empty and PageDuration is zero, as for the other page views built
            // here.
            var pageViewMetrics = new PageViewMetrics()
            {
                PageName = "Vantage.WebView2ExceptionPage",
                PageContext = string.Empty,
                PageDuration = 0,
                OnlineStatus = networkMonitorService.LastNetworkAvailable != false ? 1 : 0,
            };

            return new MetricEvent(
                "PageView",
                pageViewMetrics,
                "LogEvent",
                isEnforced: false);
        }

        internal static MetricEvent CreateDependencyTryAgainFeatureClickMetrics(string itemName)
        {
            // The caller chooses the item name, while the parent is fixed to the dependency-failed
            // page.
            var featureClickMetrics = new FeatureClickMetrics()
            {
                ItemName = itemName,
                ItemParent = "Vantage.DependencyFailedPage",
                ItemValue = string.Empty,
            };

            return new MetricEvent(
                "FeatureClick",
                featureClickMetrics,
                "LogEvent");
        }

        internal static MetricEvent CreateFeatureClickMetric(string itemName, string itemParent)
        {
            // This is the general-purpose click builder: both the item name and its parent come
            // from the caller.
            var featureClickMetrics = new FeatureClickMetrics()
            {
                ItemName = itemName,
                ItemParent = itemParent,
                ItemValue = string.Empty,
            };

            return new MetricEvent(
                "FeatureClick",
                featureClickMetrics,
                "LogEvent",
                isEnforced: false);
        }

        internal static MetricEvent CreateDependencyDownLoadFeatureClickMetric()
        {
            // Both names are fixed, and the event is marked enforced.
            var featureClickMetrics = new FeatureClickMetrics
            {
                ItemName = "DependencyFailedPage.Download",
                ItemParent = "Vantage.DependencyFailedPage",
                ItemValue = string.Empty,
            };

            return new MetricEvent(
                "FeatureClick",
                featureClickMetrics,
                "LogEvent", isEnforced: true);
        }

        internal static MetricEvent CreateAllowInstallingDependencyItemViewMetrics(string context)
        {
            // The only ItemView builder here: it fixes the item to the install-dependency dialog,
            // with category "Dialog", and takes its context from the caller.
            var itemViewMetrics = new ItemViewMetrics()
            {
                ItemName = "Vantage.InstallDependencyPage",
                ItemCategory = "Dialog",
                ItemContext = context,
            };

            return new MetricEvent(
                "ItemView",
                itemViewMetrics,
                "LogEvent");
        }

        internal static MetricEvent CreateAllowInstallingDependencyOkayFeatureClickMetrics()
        {
            // This and the No Thanks click share the same parent dialog and are both enforced.
            // Only ItemName tells the two choices apart.
            var featureClickMetrics = new FeatureClickMetrics()
            {
                ItemName = "AllowInstallingDependency.Okay",
                ItemParent = "Vantage.InstallDependencyPage",
                ItemValue = string.Empty,
            };

            return new MetricEvent(
                "FeatureClick",
                featureClickMetrics,
                "LogEvent",
                isEnforced: true);
        }

        internal static MetricEvent CreateAllowInstallingDependencyNoThanksFeatureClickMetrics()
        {
            // This records the decline choice on the install-dependency dialog.
            var featureClickMetrics = new FeatureClickMetrics()
            {
                ItemName = "AllowInstallingDependency.NoThanks",
                ItemParent = "Vantage.InstallDependencyPage",
                ItemValue = string.Empty,
            };

            return new MetricEvent(
                "FeatureClick",
                featureClickMetrics,
                "LogEvent",
                isEnforced: true);
        }
        #endregion
    }
}
