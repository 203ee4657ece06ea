/*
 * Routes metric events to several delivery channels, each gated by the metrics-enabled setting
 * unless the event is enforced. The shell path packs events through MetricPacker and hands them to
 * MetricsDeliveryService. The GTA path forwards raw events. The user-insight path packs events and
 * passes them to a UdsMetricsAdapter that sends in the background. Launch and daily exist insights
 * go straight to UserInsightService with force set, fire-and-forget, and the exist insight stores
 * its send time in settings so it goes out at most once per local day.
 */
using System;
using System.Collections.Generic;
using GarneVel.Features.Metrics;
using MetricEventCreator = GarneVel.Features.Metrics.MetricEventCreator;
using Features.Metrics;
using Features.Metrics.Models;
using Evritra.VantageService.Utilities;
using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Metrics.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.Uds.ClientEvents;
using GarneVel.InjectionObject.Components;

namespace Features.Metrics.Helper
{
    internal static class DeliveryHelper
    {
        /// <summary>
        /// Null events are skipped. An event goes out when IsEnforced is set or metrics are
        /// enabled; enforced events carry the "forcedly" tag and the rest pass null.
        /// </summary>
        internal static void SendWithShell(this MetricEvent metricEvent)
        {
            if (metricEvent == null)
            {
                return;
            }

            if (!metricEvent.IsEnforced && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                LogUtil.Logger.Info($"can not send metrics with shell metricEvent = {metricEvent.IsEnforced} and MetricsDeliveryService = {MetricsDeliveryService.Instance.MetricsEnabled}");
                return;
            }

            MetricsDeliveryService.Instance.SendAsync(MetricPacker.CreateMetricsEvent(metricEvent), metricEvent.IsEnforced ? "forcedly" : null);
        }

        /// <summary>
        /// Each event is gated on its own IsEnforced flag, so a list can send some events and drop
        /// others. Null entries are skipped by the single-event overload.
        /// </summary>
        internal static void SendWithShell(this List<MetricEvent> metricEvents)
        {
            foreach (var metricEvent in metricEvents)
            {
                metricEvent.SendWithShell();
            }
        }

        /// <summary>
        /// Unlike the list overload, this merges all events into one packet and gates it by the
        /// enforced parameter alone; the events' own IsEnforced flags are not read. A null or empty
        /// array sends nothing.
        /// </summary>
        internal static void SendWithShell(this MetricEvent[] metricEventArray, bool enforced = false)
        {
            if (metricEventArray == null || metricEventArray.Length == 0)
            {
                return;
            }

            if (!enforced && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                return;
            }

            MetricsDeliveryService.Instance.SendAsync(MetricPacker.CreateMergedMetricsEvent(metricEventArray), enforced ? "forcedly" : null);
        }

        /// <summary>
        /// Gates by command name rather than IsEnforced, then hands the unpacked event to Utils.
        /// </summary>
        internal static void SendWithGTA(this MetricEvent metricEvent)
        {
            if (metricEvent == null)
            {
                return;
            }

            // Enforce LogEnforcedEvent and LogEnforcedFullPackageEvent to be sent in any situation
            if (metricEvent.CommandName != "LogEnforcedEvent" && metricEvent.CommandName != "LogEnforcedFullPackageEvent" && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                return;
            }

            Utils.SendToGTADirectAsync(metricEvent);
        }

        /// <summary>
        /// Uses the same command-name gate as SendWithGTA. The packed event goes to the adapter,
        /// whose callback sends on the thread pool with isForce false.
        /// </summary>
        internal static void SendWithUserInsight(this MetricEvent metricEvent)
        {
            if (metricEvent == null)
            {
                return;
            }

            // Enforce LogEnforcedEvent and LogEnforcedFullPackageEvent to be sent in any situation
            if (metricEvent.CommandName != "LogEnforcedEvent" && metricEvent.CommandName != "LogEnforcedFullPackageEvent" && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                return;
            }

            _udsMetricsAdapter.Adapt(MetricPacker.CreateMetricsEvent(metricEvent));
        }

        /// <summary>
        /// Each channel applies its own gate. An event with IsEnforced set but another command name
        /// can therefore reach the shell while the insight path drops it when metrics are disabled.
        /// </summary>
        internal static void SendWithLudpAndUserInsight(this MetricEvent metricEvent)
        {
            metricEvent.SendWithShell();
            metricEvent.SendWithUserInsight();
        }

        /// <summary>
        /// All four cases pass isForce true. The returned tasks are discarded, so the catch covers
        /// only exceptions thrown before each call returns its task. The success log means the send
        /// was started, not delivered. A value matching no case sends nothing but still logs
        /// success.
        /// </summary>
        internal static void SendLaunchUserInsight(MetricEventCreator.AppLaunchType appLaunchType)
        {
            try
            {
                switch (appLaunchType)
                {
                    case MetricEventCreator.AppLaunchType.SelfStart:
                        _ = UserInsightService.Instance.SendUserInsight(
                            action: "BackgroundLaunch",
                            dataJson: "",
                            name: "BackgroundLaunch",
                            group: "",
                            isForce: true).ConfigureAwait(continueOnCapturedContext: false);
                        break;
                    case MetricEventCreator.AppLaunchType.StartFromTray:
                        _ = UserInsightService.Instance.SendUserInsight(
                            action: "ForegroundLaunch",
                            dataJson: "",
                            name: "ForegroundLaunchtray",
                            group: "",
                            isForce: true).ConfigureAwait(continueOnCapturedContext: false);
                        break;
                    case MetricEventCreator.AppLaunchType.StartFromOtherEntry:
                        _ = UserInsightService.Instance.SendUserInsight(
                            action: "ForegroundLaunch",
                            dataJson: "",
                            name: "ForegroundLaunch",
                            group: "",
                            isForce: true).ConfigureAwait(continueOnCapturedContext: false);
                        break;
                    case MetricEventCreator.AppLaunchType.StartToTray:
                        _ = UserInsightService.Instance.SendUserInsight(
                            action: "BackgroundLaunch",
                            dataJson: "",
                            name: "BackgroundLaunchOTA",
                            group: "",
                            isForce: true).ConfigureAwait(continueOnCapturedContext: false);
                        break;
                }

                LogUtil.Logger.Info($"SendLaunchUserInsight success, AppLaunchType = {appLaunchType}");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SendLaunchUserInsight failed with error: " + e.Message);
            }
        }

        internal static void SendExistUserInsight()
        {
            try
            {
                var value = GarneVel.Features.Storage.SettingsAgent.GetValue("MetricsFeature", "LastSendExistUserInsightTime");
                // A missing value, or one that is not a DateTime, counts as never sent.
                if (value is DateTime lastSendTime)
                {
                    DateTime today = DateTime.Today; 
                    // Compares local calendar dates. A send stamped at 23:50 yesterday no longer
                    // matches today, so a launch at 00:10 sends again.
                    if (lastSendTime.Date == today)
                    {
                        LogUtil.Logger.Info($"Already sent exist user insight today at {lastSendTime}, no need to send again.");
                        return;
                    }
                }
                // The anonymous object is serialized to JSON and reports "Enabled" or "Disabled"
                // from the metrics client at send time.
                _ = UserInsightService.Instance.SendUserInsight(
                    action: "Exist",
                    dataJson: new
                    {
                        MetricsEnabled = GarneVel.InjectionObject.VantageAPI.Instance.MetricsClient.Enabled ? "Enabled" : "Disabled"
                    }.ToJson(),
                    name: "Exist",
                    group: null,
                    isForce: true).ConfigureAwait(continueOnCapturedContext: false);

                // Stored right after the send is started, not after it completes, so a failed
                // delivery still counts for today. DateTime.Now is local time, which matches the
                // DateTime.Today comparison above.
                GarneVel.Features.Storage.SettingsAgent.SetValue
                (
                    container: "MetricsFeature",
                    key: "LastSendExistUserInsightTime",
                    value: DateTime.Now
                );
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SendExistUserInsight failed with error: " + e.Message);
            }

        }

        /// <summary>
        /// A static adapter shared by every SendWithUserInsight call. Its callback starts a
        /// thread-pool task for each insight and logs failures there, so callers never wait for the
        /// send or see its errors.
        /// </summary>
        private static UdsMetricsAdapter _udsMetricsAdapter = new UdsMetricsAdapter((action, dataJson, name, group) =>
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await UserInsightService.Instance.SendUserInsight(action, dataJson, name, group, isForce: false);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Failed to send user insight with error: {ex}");
                }
            });
        });
    }
}
