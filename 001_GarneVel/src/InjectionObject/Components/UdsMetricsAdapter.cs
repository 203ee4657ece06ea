/*
 * Reads metric JSON, reports each recognised event through the injected four-string callback, and
 * returns the metric text. Adapt parses the payload and passes its "events" array to
 * SendUserInsights, which uses MapAction to class each event as a click or a page view and sends
 * it to SendClick or SendPageView. The callback receives an action name, a JSON value, a title and
 * a parent. _previousPageName carries the last page across calls, so each page view's fromPage
 * depends on the order of Adapt calls.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GarneVel.InjectionObject.Components;

internal sealed class UdsMetricsAdapter
{
    private const string ClickAction = "Click";
    private const string PageViewAction = "PageView";

    private readonly Action<string, string, string, string> _sendUserInsight;
    private string _previousPageName;

    internal UdsMetricsAdapter(Action<string, string, string, string> sendUserInsight)
    {
        _sendUserInsight = sendUserInsight;
    }

    /// <summary>
    /// Never throws: blank input, JSON that is not an object, and parse or callback exceptions all
    /// return the original text, while a parsed object comes back compacted.
    /// </summary>
    internal string Adapt(string metricData)
    {
        if (string.IsNullOrWhiteSpace(metricData))
        {
            return metricData;
        }

        try
        {
            if (JToken.Parse(metricData) is not JObject metricObject)
            {
                return metricData;
            }

            SendUserInsights(metricObject);

            return metricObject.ToString(Formatting.None);
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error($"UdsMetricsAdapter adapt failed, message:{ex.Message}");
            return metricData;
        }
    }

    private void SendUserInsights(JObject metricObject)
    {
        if (metricObject["events"] is not JArray events)
        {
            return;
        }

        foreach (var eventToken in events)
        {
            if (eventToken is not JObject eventObject)
            {
                continue;
            }

            var eventData = eventObject["e_data"] as JObject;
            var insightAction = MapAction(eventObject.Value<string>("e_name"), eventData);
            if (insightAction == null)
            {
                continue;
            }

            if (string.Equals(insightAction, PageViewAction))
            {
                if (IsEnterPageView(eventData))
                {
                    SendPageView(eventData);
                }
            }
            else
            {
                SendClick(eventData);
            }
        }
    }

    private string MapAction(string eventName, JObject eventData)
    {
        // Any non-null e_name is used, even a blank one; only a missing or null e_name falls back
        // to EventType, then ItemType. For example, " PageView " normalizes to "pageview" and maps
        // to PageView.
        var type = eventName ?? eventData?.Value<string>("EventType") ?? eventData?.Value<string>("ItemType");
        var normalizedType = Normalize(type);

        return normalizedType switch
        {
            "featureclick" => ClickAction,
            "pageview" => PageViewAction,
            _ => null
        };
    }

    private bool IsEnterPageView(JObject eventData)
    {
        if (eventData == null)
        {
            return true;
        }

        var actionType = eventData.Value<string>("ActionType") ?? eventData.Value<string>("actionType");
        // Missing data or a blank ActionType counts as entering, so only a non-blank value other
        // than "enter", such as "Leave", suppresses the page view.
        return string.IsNullOrWhiteSpace(actionType) || Normalize(actionType) == "enter";
    }

    private void SendPageView(JObject eventData)
    {
        var currentPageName = eventData?.Value<string>("PageName");
        // On the first page view _previousPageName is null, giving {"fromPage":null}.
        var value = JsonConvert.SerializeObject(new { fromPage = _previousPageName });

        _sendUserInsight(PageViewAction, value, currentPageName, null);
        _previousPageName = currentPageName;
    }

    private void SendClick(JObject eventData)
    {
        var title = eventData?.Value<string>("ItemName")
                    ?? eventData?.Value<string>("PageName");
        var parent = eventData?.Value<string>("ItemParent");
        // ItemValue can be any token; the number 5 becomes "5", giving {"value":"5"}, and a
        // missing or empty value sends null.
        var itemValue = eventData?.GetValue("ItemValue")?.ToString();
        var value = string.IsNullOrEmpty(itemValue)
            ? null
            : JsonConvert.SerializeObject(new { value = itemValue });

        _sendUserInsight(ClickAction, value, title, parent);
    }

    private string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
    }
}
