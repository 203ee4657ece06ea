/*
 * Logs user-insight events through an EventClient backed by a local folder, then syncs them to the
 * cloud on each call. The singleton Instance builds that client once. SendUserInsight skips the
 * work when metrics are disabled unless forced, and tags each event with a session ID shared by
 * all callers. That ID changes when more than three minutes pass without a page view or click.
 */
using Evritra.Uds.ClientEvents;
using System;
using System.IO;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Features.Metrics.Helper;
using Windows.Data.Json;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.Uds.ClientEvents.Model;
using GarneVel.Features.Metrics.Services;
using System.Threading;
using System.Net.Http;

namespace GarneVel.Features.Metrics.Services
{
    internal class UserInsightService
    {
        private static UserInsightService _instance;
        private static object _singleInstanceLock = new object();

        private readonly EventClient _eventClient;

        /// <summary>
        /// Starts at tick 0, so the first event always counts as expired and gets a fresh session
        /// ID.
        /// </summary>
        private static long _lastActiveTimeTicks = DateTime.MinValue.Ticks;
        private static volatile string _sessionId = Guid.NewGuid().ToString();

        private const string PageViewAction = "PageView";
        private const string ClickAction = "Click";

        /// <summary>
        /// Minutes of inactivity after which the next event starts a new session.
        /// </summary>
        private const int SessionExpiredTime = 3;

        public static UserInsightService Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists, and the
                // second check stops two threads from both constructing one.
                if (_instance == null)
                {
                    lock (_singleInstanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserInsightService();
                        }
                    }
                }
                return _instance;
            }
        }

        private UserInsightService()
        {
            // Events are buffered in this folder under local application data, which is created if
            // missing.
            var workingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\baiying\UserInsights");
            if (!Directory.Exists(workingPath))
            {
                Directory.CreateDirectory(workingPath);
            }

            var productContext = new Evritra.Uds.ClientEvents.Model.ProductContext
            {
                ProductId = "elbevo-windows",
                ProductVersion = MetricPacker.GetAppXVersion()
            };

            _eventClient = new EventClient.Builder()
               .ForProduct(productContext)
               .UsingStorage(workingPath)
               .Build();
        }

        public async Task SendUserInsight(string action, string dataJson, string name, string group, bool isForce = false)
        {
            if (MetricsDeliveryService.Instance.MetricsEnabled == false && isForce == false)
            {
                LogUtil.Logger.Info("UserInsightService: Metrics is disabled, skip sending user insight.");
                return;
            }

            var clientEvent = new ClientEvent
            {
                Action = action,
                DataJson = dataJson,
                Name = name,
                Group = group,
                Timestamp = DateTime.Now
            };

            //update date and session id if expired
            var nowTicks = DateTime.Now.Ticks;
            var lastActiveDatetimeTicks = Interlocked.Read(ref _lastActiveTimeTicks);
            // Example: with the last activity at time t and a call at t plus 4 minutes, the gap
            // exceeds 3 minutes. CompareExchange then stores the new time, and only the thread
            // whose exchange succeeds replaces the session ID.
            if (nowTicks - lastActiveDatetimeTicks > TimeSpan.FromMinutes(SessionExpiredTime).Ticks
             && (Interlocked.CompareExchange(ref _lastActiveTimeTicks, nowTicks, lastActiveDatetimeTicks) == lastActiveDatetimeTicks))
            {
                _sessionId = Guid.NewGuid().ToString();
            }

            // Only page views and clicks extend the session; other actions use it without
            // refreshing the time, unless they are the call that starts a new session.
            if (action == PageViewAction || action == ClickAction)
            {
                Interlocked.Exchange(ref _lastActiveTimeTicks, nowTicks);
            }

            // Copied once, so the event is logged under one session ID even if another thread
            // changes it meanwhile.
            var localStatusId = _sessionId;

            try
            {
                _eventClient.EventLogger.Log(clientEvent, new Evritra.Uds.ClientEvents.Model.Context
                {
                    Environment = new EnvironmentContext
                    {
                        SessionID = localStatusId
                    }
                });

                // Each call starts a cloud sync; failures in logging or syncing are logged and not
                // rethrown.
                var syncResult = await _eventClient.Sync.SyncWithCloudAsync();
                LogUtil.Logger.Info($"SendUserInsighs result: {syncResult.Result}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SendUserInsighs failed, error: {ex.Message}");
            }
        }
    }
}
