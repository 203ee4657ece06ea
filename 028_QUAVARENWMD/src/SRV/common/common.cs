/*
 * Holds the state the service layer shares: numeric error codes, a FIFO queue of error messages, a
 * bridge that forwards the internal logger's output to an externally registered log handler, and
 * the per-feature enable table. The feature table is static and built lazily on first use, with
 * one enabled entry per Features enum value. SetFeatureConfig changes entries for known ids only,
 * and each real change starts or stops the registered IService with that FeatureId. Services add
 * themselves through Registry; AppliyInitSettings then starts or stops each one according to
 * IsFeatureEnable.
 */
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using WifiManager;

namespace QUAVAREN.WMD.SRV.common
{
    /// <summary>
    /// Codes are grouped by thousands per operation area: -1xxx init, -2xxx information queries,
    /// -3xxx scan, -4xxx connect and disconnect, -5xxx profiles, -9xxx disabled feature.
    /// </summary>
    public class ErrorCodes
    {
        //init error code
        public const int InitError = -1001;

        //uninit error code
        public const int UnInitError = -1002;

        //get info error code
        public const int GetInterfaceError = -2001;
        public const int GetWifiInfoError = -2002;
        public const int GetConnectAPError = -2003;

        //scan error code
        public const int ScanError = -3001;

        //connect error code
        public const int ConnectError = -4001;

        //disconnect error code
        public const int DisConnectError = -4002;

        //profile error code
        public const int SetProfile = -5001;
        public const int GetProfile = -5002;
        public const int DelProfile = -5003;

        //feature disable error code
        public const int FeatureDisableError = -9001;
    }

    public class CommonService
    {
        private static CommonService m_Instance;

        /// <summary>
        /// The fast path returns the existing instance without taking the lock. The lock and the
        /// second null check make sure concurrent first callers all get one shared instance.
        /// </summary>
        public static CommonService GetInstance()
        {
            if (m_Instance != null)
            {
                return m_Instance;
            }

            lock (_instancelockobj)
            {
                if (m_Instance == null)
                {
                    m_Instance = new CommonService();
                    return m_Instance;
                }
                else
                {
                    return m_Instance;
                }
            }
        }

        static object _instancelockobj = new object();
        /// <summary>
        /// The queue is static, so messages added through the static AddErrorMsg are seen by every
        /// caller of GetErrorMsg.
        /// </summary>
        static ConcurrentQueue<ErrorMsg> m_ErrorQueue =new ConcurrentQueue<ErrorMsg>();

        private NorveFen.ILogHandler m_LogHandlerCallback;
        private Log2SEHandler m_Log2SEHandler;
        /// <summary>
        /// Only the first registration takes effect; later calls are ignored while a handler is
        /// set, until UnRegistryLogCallback clears it. The first registration creates a
        /// Log2SEHandler, hooks it to Logstring2SE and passes it to Log.Init, so logger output
        /// reaches the handler.
        /// </summary>
        public void RegistryLogCallback(NorveFen.ILogHandler logHandler)
        {
            if (this.m_LogHandlerCallback == null)
            {
                this.m_LogHandlerCallback = logHandler;
                if (this.m_Log2SEHandler == null)
                {
                    this.m_Log2SEHandler = new Log2SEHandler();
                    this.m_Log2SEHandler.OnLogReceived += Logstring2SE;
                    QUAVAREN.WMD.Logger.Log.Init(this.m_Log2SEHandler);
                }
            }
        }

        /// <summary>
        /// Passes level and message straight through. A message that arrives after the handler was
        /// cleared is dropped.
        /// </summary>
        private void Logstring2SE(object sender, LogInfoArgs logargs)
        {
            if (this.m_LogHandlerCallback != null)
            {
                this.m_LogHandlerCallback.OnLogHandler(logargs.Level, logargs.Message);
            }
        }

        /// <summary>
        /// Undoes registration in reverse order: clear the handler, detach the event, then
        /// Log.UInit. Does nothing if no handler is registered.
        /// </summary>
        public void UnRegistryLogCallback()
        {
            if (this.m_LogHandlerCallback != null)
            {
                this.m_LogHandlerCallback = null;
                if (this.m_Log2SEHandler != null)
                {
                    this.m_Log2SEHandler.OnLogReceived -= Logstring2SE;
                    this.m_Log2SEHandler = null;
                    QUAVAREN.WMD.Logger.Log.UInit();
                }
            }
        }

        /// <summary>
        /// Returns the oldest queued error and removes it. On an empty queue TryDequeue leaves msg
        /// null, so a new ErrorMsg with the text "No Error Info" is returned instead.
        /// </summary>
        public QUAVAREN.WMD.Models.ErrorMsg GetErrorMsg()
        {
            ErrorMsg msg;
            m_ErrorQueue.TryDequeue(out msg);
            if (msg == null)
            {
                msg = new ErrorMsg();
                msg.Msg = "No Error Info";
            }
            return msg;
        }
        /// <summary>
        /// For example, AddErrorMsg(ErrorCodes.ScanError, text) enqueues one message; the next
        /// GetErrorMsg returns it and empties that slot.
        /// </summary>
        public static void AddErrorMsg(int errorcode, string msg)
        {
            AddErrorMsg(new ErrorMsg() { Code = errorcode, Msg = msg });
        }

        private static void AddErrorMsg(ErrorMsg msg)
        {
            m_ErrorQueue.Enqueue(msg);
        }

        static QUAVAREN.WMD.Models.FeaturesConfigs m_FeatureConfig;
        /// <summary>
        /// Set by whichever of GetFeaturesConfig, SetFeatureConfig or IsFeatureEnable runs first.
        /// Each of them builds the table before using it.
        /// </summary>
        static bool m_IsInited;
        public QUAVAREN.WMD.Models.FeaturesConfigs GetFeaturesConfig()
        {
            if (!m_IsInited)
            {
                InitFeaturesConfig();
                m_IsInited = true;
            }
            return m_FeatureConfig;
        }

        /// <summary>
        /// Replaces any existing table with one FeatureSetting per Features value, each with
        /// IsEnable 1. The Enum.Parse round trip turns the boxed enum value into its int id.
        /// </summary>
        static void InitFeaturesConfig()
        {
            m_FeatureConfig = new FeaturesConfigs();
            m_FeatureConfig.Configs = new List<FeatureSetting>();
            foreach (var feature in Enum.GetValues(typeof(Features)))
            {
                FeatureSetting setting = new FeatureSetting(1);
                setting.FeatureId = (int)Enum.Parse(typeof(Features), feature.ToString());
                setting.IsEnable = 1;
                m_FeatureConfig.Configs.Add(setting);
            }
        }
        /// <summary>
        /// A null config or a null Configs list counts as success and changes nothing. Any
        /// exception is logged at debug level and rethrown; otherwise the result is always true.
        /// </summary>
        public bool SetFeatureConfig(QUAVAREN.WMD.Models.FeaturesConfigs config)
        {
            if (!m_IsInited)
            {
                InitFeaturesConfig();
                m_IsInited = true;
            }
            if (config == null || config.Configs == null)
            {
                return true;
            }
            try
            {
                Dictionary<int, FeatureSetting> map = new Dictionary<int, FeatureSetting>();
                if (m_FeatureConfig.Configs == null)
                {
                    m_FeatureConfig.Configs = new List<FeatureSetting>();
                }
                // If the current table holds the same FeatureId twice, Dictionary.Add throws, and
                // the catch block below logs and rethrows it.
                foreach (var config1 in m_FeatureConfig.Configs)
                {
                    map.Add(config1.FeatureId, config1);
                }
                foreach (var config1 in config.Configs)
                {
                    // Ids that are not in the table are ignored. For example, with id 3 stored as
                    // 1 and input IsEnable 0, the stored value becomes 0 and EnableChange(3,
                    // false) stops the service for feature 3. An unchanged value calls nothing.
                    if (map.ContainsKey(config1.FeatureId))
                    {
                        if (map[config1.FeatureId].IsEnable != config1.IsEnable)
                        {
                            map[config1.FeatureId].IsEnable = config1.IsEnable;
                            EnableChange(config1.FeatureId, config1.IsEnable > 0);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                Log.LogDebug("Exception", ex.Message);
                throw ex;
            }
            return true;

        }
        /// <summary>
        /// An id is reported as enabled when the table list is null or the id is absent. A listed
        /// id needs both IsEnable and Ability above zero; for example, IsEnable 1 with Ability 0
        /// gives false.
        /// </summary>
        public static bool IsFeatureEnable(int feature)
        {
            if (!m_IsInited)
            {
                InitFeaturesConfig();
                m_IsInited = true;
            }

            if (m_FeatureConfig.Configs == null)
            {
                return true;
            }
            foreach (var config in m_FeatureConfig.Configs)
            {
                if (config.FeatureId == feature)
                {
                    return config.IsEnable > 0 && config.Ability>0;
                }
            }
            return true;
        }

        static object _lockobj = new object();
        /// <summary>
        /// Guarded by _lockobj. Registry skips a service already in the list, so each instance
        /// appears at most once.
        /// </summary>
        static List<prisrv.Interfaces.IService> m_FeatureServices = new List<prisrv.Interfaces.IService>();
        internal static void Registry(prisrv.Interfaces.IService service)
        {
            lock (_lockobj)
            {
                if (!m_FeatureServices.Contains(service))
                {
                    m_FeatureServices.Add(service);
                }
            }
        }

        internal static void UnRegistry(prisrv.Interfaces.IService service)
        {
            lock (_lockobj)
            {
                if (m_FeatureServices.Contains(service))
                {
                    m_FeatureServices.Remove(service);
                }
            }
        }

        /// <summary>
        /// Acts on the first registered service whose FeatureId matches and does nothing if none
        /// matches. Start or Stop runs while _lockobj is held, so Registry and UnRegistry wait
        /// until it returns.
        /// </summary>
        internal static void EnableChange(int featureid, bool isenbale)
        {
            lock (_lockobj)
            {
                var target = m_FeatureServices.Find(p => 
                { 
                    return p.FeatureId == featureid; 
                });
                if (target == null)
                {
                    return;
                }
                if (isenbale)
                {
                    target.Start();
                }
                else
                {
                    target.Stop();
                }
            }
        }

        /// <summary>
        /// Calls Start or Stop on each registered service according to the current table. The lock
        /// is held for the whole pass.
        /// </summary>
        internal static void AppliyInitSettings()
        {
            lock (_lockobj)
            {
                foreach (var service in m_FeatureServices)
                {
                    if (IsFeatureEnable(service.FeatureId))
                    {
                        service.Start();
                    }
                    else
                    {
                        service.Stop();
                    }
                }
            }
        }
    }
}
