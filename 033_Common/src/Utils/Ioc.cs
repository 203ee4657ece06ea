/*
 * Static registry of the addin's shared services, each created on first access under a named lock
 * and reused afterwards. Construction follows the dependency chain. LudpBroker takes HttpBroker
 * and AddinContext, AddinMetricsUploader takes those plus the database broker, timer, registry
 * helper and auto-reset event, and TelemetryResponder takes the uploader in turn. The internal
 * Modify overloads swap an instance, but objects already built keep the one they were given, so a
 * swap must happen before dependents are first requested. A separate string cache maps keys to
 * values, with the first write winning.
 */
using Common.ContractHandlers;
using Common.MetricsUploader;
using Evritra.VantageService.Utilities.StringUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using System.Collections.Concurrent;

namespace Common.Utils
{
    public class Ioc
    {
        private static readonly ConcurrentDictionary<string, string> StringCache
            = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Built eagerly when Ioc is first used, which loads the UID table from the registry and
        /// subscribes to the privacy event. It is not lazily recreated, so setting it to null
        /// leaves it null.
        /// </summary>
        public static IAddinContext AddinContext { get; private set; } = new AddinContext();

        private static ISqliteDbBroker _iSqliteDbBroker;
        /// <summary>
        /// get sqlite db broker
        /// </summary>
        public static ISqliteDbBroker SqliteDbBroker
        {
            get
            {
                lock (StringLocker.GetLockObject("iSqliteDbBroker"))
                {
                    return _iSqliteDbBroker ?? (_iSqliteDbBroker = new SqliteDbBroker());
                }
            }
        }

        private static IHttpBroker _iHttpBroker;
        /// <summary>
        /// Get http broker 
        /// </summary>
        public static IHttpBroker HttpBroker
        {
            get
            {
                lock (StringLocker.GetLockObject("iHttpBroker"))
                {
                    return _iHttpBroker ?? (_iHttpBroker = new HttpBroker());
                }
            }
        }

        private static ILudpBroker _iLudpBroker;
        /// <summary>
        /// Get Ludp broker
        /// </summary>
        public static ILudpBroker LudpBroker
        {
            get
            {
                lock (StringLocker.GetLockObject("iLudpBroker"))
                {
                    return _iLudpBroker ?? (_iLudpBroker = new LudpBroker(HttpBroker, AddinContext));
                }
            }
        }

        private static INetworkStatusMonitor _iNetworkStatusMonitor;
        /// <summary>
        /// Get NetworkStatusMonitor
        /// </summary>
        public static INetworkStatusMonitor NetworkStatusMonitor
        {
            get
            {
                lock (StringLocker.GetLockObject("iNetworkStatusMonitor"))
                {
                    return _iNetworkStatusMonitor ?? (_iNetworkStatusMonitor = new NetworkStatusMonitor());
                }
            }

            private set
            {
                lock (StringLocker.GetLockObject("iNetworkStatusMonitor"))
                {
                    _iNetworkStatusMonitor = value;
                }
            }
        }
        
        private static RegistryHelper _iRegistryHelper;
        /// <summary>
        /// Get RegistryHelper
        /// </summary>
        public static RegistryHelper RegistryHelper
        {
            get
            {
                lock (StringLocker.GetLockObject("iRegistryHelper"))
                {
                    return _iRegistryHelper ?? (_iRegistryHelper = new RegistryHelper());
                }
            }
        }

        private static IAutoResetEvent _iCustomAutoResetEvent;
        /// <summary>
        /// Get AutoEvent
        /// </summary>
        public static IAutoResetEvent CustomAutoResetEvent
        {
            get
            {
                lock (StringLocker.GetLockObject("iCustomAutoResetEvent"))
                {
                    return _iCustomAutoResetEvent ?? (_iCustomAutoResetEvent = new CustomAutoResetEvent());
                }
            }
        }

        /// <summary>
        /// Created eagerly and shared; it only wraps Thread.Sleep.
        /// </summary>
        public static CustomTimer CustomTimer { get; } = new CustomTimer();

		private static IAddinMetricsUploader _iAddinMetricsUploader;
		/// <summary>
		/// Get AddinMetricsUploader
		/// </summary>
		public static IAddinMetricsUploader AddinMetricsUploader
		{
			get
			{
				lock (StringLocker.GetLockObject("iAddinMetricsUploader"))
				{
					// Reading this may create SqliteDbBroker, LudpBroker with HttpBroker,
					// RegistryHelper and CustomAutoResetEvent. Each is taken under its own named
					// lock while this one is held.
					return _iAddinMetricsUploader ?? (_iAddinMetricsUploader = new AddinMetricsUploader(AddinContext,
						SqliteDbBroker, LudpBroker, CustomTimer, RegistryHelper, CustomAutoResetEvent));
				}
			}

			private set
			{
				lock (StringLocker.GetLockObject("iAddinMetricsUploader"))
				{
					_iAddinMetricsUploader = value;
				}
			}
		}

		private static IAddinContractHandler _iTelemetryResponder;
        /// <summary>
        /// Get the telemetry contract handler instance
        /// </summary>
        public static IAddinContractHandler TelemetryResponder
        {
			get
			{
				lock (StringLocker.GetLockObject("iTelemetryResponder"))
				{
					return _iTelemetryResponder ?? (_iTelemetryResponder = new TelemetryResponder(AddinContext, SqliteDbBroker, LudpBroker, AddinMetricsUploader));
				}
			}

			private set
			{
				lock (StringLocker.GetLockObject("iTelemetryResponder"))
				{
					_iTelemetryResponder = value;
				}
			}
		}

        /// <summary>
        /// Note the argument order, value then key. An existing key keeps its first value and the
        /// new one is ignored.
        /// </summary>
        public static void RegisterString(string value, string key)
        {
            StringCache.TryAdd(key, value);
        }

        /// <summary>
        /// Returns null for an unknown key, the same as for a key registered with a null value.
        /// </summary>
        public static string GetStringValue(string key)
        {
            if (StringCache.TryGetValue(key, out var val))
            {
                return val;
            }

            return null;
        }

		/// <summary>
		/// Passing null makes the next read of TelemetryResponder create a new default instance,
		/// because the getter only checks for null.
		/// </summary>
		internal static void Modify(IAddinContractHandler param)
		{
			TelemetryResponder = param;
		}

        internal static void Modify(IAddinMetricsUploader param)
        {
            AddinMetricsUploader = param;
        }

		internal static void Modify(INetworkStatusMonitor iNetwork)
		{
			NetworkStatusMonitor = iNetwork;
		}

		/// <summary>
		/// Unlike the other overloads, a null here is not replaced on the next read. Services
		/// already built with the old context keep it.
		/// </summary>
		internal static void Modify(IAddinContext param)
        {
            AddinContext = param;
        }
    }
}
