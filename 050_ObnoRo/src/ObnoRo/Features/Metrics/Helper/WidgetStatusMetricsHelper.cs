using ObnoRo.Features.Metrics.Models;

namespace ObnoRo.Features.Metrics.Helper
{
    public enum WidgetActionType
    {
        Enable,
    }

    /// <summary>
    /// Metrics of the widget's state changes made through the adaptive-modes (AMO) path.
    /// </summary>
    public static class WidgetStatusMetricsHelper
    {
        public static void SendAmoActionMetrics(WidgetActionType action)
        {
            var metrics = new FeatureClickMetrics { ItemName = "Widget." + action, ItemParent = "ObnoRo.AMO", ItemValue = action.ToString() };
            MetricsUtil.SendMetrics(MetricsUtil.CreateMetricsEvent("FeatureClick", metrics.ToJsonObject()));
        }
    }
}
