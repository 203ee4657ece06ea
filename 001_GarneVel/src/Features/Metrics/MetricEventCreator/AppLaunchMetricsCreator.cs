/*
 * Builds the metric events for the steps of the app launch task: launch, page reload, certificate
 * pin check, navigation start and exit, plus a separate shell-ready package event. Most step
 * methods take the elapsed time as current Unix milliseconds minus StartUpInfo.AppStartTime and
 * pass it to the private CreateEvent. CreateEvent wraps the data as a "TaskActionV2" event with
 * TaskName "AppLaunch" and stores the target URL in Utils.LastLaunchUrl, which
 * ContractPerformanceMetricsCreator reads later. It also stamps
 * SvcInstallationMetricsCreator.InstallationRun, so that field reflects whether the installation
 * methods have run. CreateShellReadyEvent skips this path and builds its own LudpEvent package.
 */
using System;
using System.Collections.Generic;
using Features.Metrics.Models;
using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Metrics.Utilities;
using GarneVel.Features.Storage;


namespace GarneVel.Features.Metrics.MetricEventCreator
{
    #region appstart

    public sealed class AppLaunchMetricsCreator
    {
        private const string MetricEventName = "TaskActionV2";
        private const string AppLaunchTask = "AppLaunch";
        private const string AppLaunchStartStep = "AppLaunch";
        private const string PageReloadStep = "PageReload";
        private const string CertPinDoneStep = "CertPinDone";
        private const string NavigationStartStep = "NavigationStart";
        private const string AppExitStep = "AppExit";

        private static Dictionary<AppLaunchType, string> AppLaunchTypesReasonDic = new Dictionary<AppLaunchType, string>
        {
            [AppLaunchType.SelfStart] = "Start Automatically On Boot",
            [AppLaunchType.StartFromTray] = "Start From Tray Icon",
            [AppLaunchType.StartFromOtherEntry] = "Start From Other Entry",
            [AppLaunchType.StartToTray] = "Start To Tray"
        };

        private static int _reloadTimes = 0;

        internal static List<MetricEvent> CreateAppLaunchEvent(AppLaunchType launchType = AppLaunchType.StartFromOtherEntry, bool isFirstActivation = false)
        {
            List<MetricEvent> events = new List<MetricEvent>();

            var param = new { LaunchType = (int)launchType, LaunchReason = AppLaunchTypesReasonDic[launchType] };
            // Elapsed milliseconds since app start: if now is 1,000,500 and AppStartTime is
            // 1,000,000, the launch step reports 500.
            var start = DateTimeOffset.Now.ToUnixTimeMilliseconds() - InjectionObject.VantageAPI.Instance.StartUpInfo.AppStartTime;
            var metricEvent = CreateEvent(AppLaunchStartStep, start, null, param);
            events.Add(metricEvent);
            // Without first activation the list holds just the launch event. With it, nine
            // placeholders follow, giving ten events.
            if (!isFirstActivation)
            {
                return events;
            }

            // Each placeholder is named "invalid", has empty data and passes true as the fourth
            // constructor argument, like the launch step.
            for (int i = 0; i < 9; i++)
            {
                var emptyMetric = CreateEmptyEvent();
                events.Add(emptyMetric);
            }

            return events;
        }

        internal static MetricEvent CreatePageReloadEvent(string targetUrl, string param)
        {
            // A null param makes TaskParam null itself, rather than an object whose ReloadUri is
            // null.
            var p = param != null ? new { ReloadUri = param } : null;
            var start = DateTimeOffset.Now.ToUnixTimeMilliseconds() - InjectionObject.VantageAPI.Instance.StartUpInfo.AppStartTime;
            return CreateEvent(PageReloadStep, start, targetUrl, p);
        }

        /// <summary>
        /// Unlike the other steps, the caller's duration is passed through as is instead of being
        /// measured from app start.
        /// </summary>
        internal static MetricEvent CreateCertPinDoneEvent(string targetUrl, double duration, bool certPinPassed)
        {
            var param = new { CheckResult = certPinPassed };
            return CreateEvent(CertPinDoneStep, duration, targetUrl, param);
        }

        internal static MetricEvent CreateNavigationStartEvent(string targetUrl, bool offLine, string OffLineReason)
        {
            var start = DateTimeOffset.Now.ToUnixTimeMilliseconds() - InjectionObject.VantageAPI.Instance.StartUpInfo.AppStartTime;
            // ReloadTimes records the counter's value before this call increments it.
            var param = new Dictionary<string, object>
            {
                { "ReloadTimes", _reloadTimes++ },
                { "OffLine", offLine },
                { "OffLineReason", OffLineReason }
            };
            return CreateEvent(NavigationStartStep, start, targetUrl, param);
        }


        internal static MetricEvent CreateShellReadyEvent(string appId)
        {
            // When metrics are disabled, UInfo is an empty UserInfo instead of the packed user
            // info. The event goes out through "LogEnforcedFullPackageEvent" with true and the
            // appId, not through "LogEvent".
            LudpEvent evt = new LudpEvent
            {
                SDKVersion = "1.0.0.0",
                AInfo = MetricPacker.GetAppInfo(appId),
                DInfo = MetricPacker.GetDeviceInfo(),
                UInfo = MetricsDeliveryService.Instance.MetricsEnabled ? MetricPacker.GetUserInfo() : new UserInfo(),
                Events = new List<EventData>
                {
                    new EventData
                    {
                        EventName = "AppLaunch-Shell",
                        Count = 1,
                        Priority = 1,
                        OccuranceDate = Utils.FormatLudpDateTime(DateTimeOffset.Now),
                        Data = new { AppSessionId = MetricsDeliveryService.Instance.AppSessionId }
                    }
                }
            };

            return new MetricEvent("AppLaunch-Shell", evt, "LogEnforcedFullPackageEvent", true, appId);
        }

        internal static MetricEvent CreateShellExitEvent(string targetUrl, string memoryUsage)
        {
            var start = DateTimeOffset.Now.ToUnixTimeMilliseconds() - InjectionObject.VantageAPI.Instance.StartUpInfo.AppStartTime;

            var param = new Dictionary<string, object>
            {
               { "shellMemory", memoryUsage }
            };
            return CreateEvent(AppExitStep, start, targetUrl, param);
        }

        /// <summary>
        /// Shared builder for every step. TotalDuration is rounded to two decimals, for example
        /// 123.456 becomes 123.46. The fourth MetricEvent argument is true only for the AppLaunch
        /// step. A null targetUrl becomes an empty UriPath, but it is still stored as null in
        /// LastLaunchUrl.
        /// </summary>
        private static MetricEvent CreateEvent(string step, double duration, string targetUrl, dynamic param = null)
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>
            {
                { "UriPath", targetUrl ?? string.Empty },
                { "InstallationRun", SvcInstallationMetricsCreator.InstallationRun },
                { "TaskName", AppLaunchTask },
                { "TaskStepName", step },
                { "TotalDuration", Math.Round(duration, 2) }
            };
            // param may be null, an anonymous object or a dictionary, depending on the caller.
            eventData.Add("TaskParam", param);

            // Each call overwrites the last launch URL, including with null. That makes contract
            // metrics report an empty host and path.
            Utils.LastLaunchUrl = targetUrl;

            return new MetricEvent(MetricEventName,
                eventData,
                "LogEvent",
                step != AppLaunchStartStep ? false : true,
                null);
        }

        private static MetricEvent CreateEmptyEvent()
        {
            Dictionary<string, object> emptyEvent = new Dictionary<string, object>();
            return new MetricEvent("invalid", emptyEvent, "LogEvent", true, null);
        }
    }

    #endregion
}
