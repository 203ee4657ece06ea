/*
 * Static front for the logger: each call first makes sure one shared Log2SE instance exists,
 * creating it lazily under a lock, then forwards to it, so callers can log with no setup. Init
 * hands its parameter to that instance. UInit releases it and clears the field, so the next call
 * builds a fresh instance that has no handler until Init runs again.
 */
namespace QUAVAREN.WMD.Logger
{
    /// <summary>
    /// 初始化Log服务接口的简单封装模式，减少调用复杂度
    /// </summary>
    public class Log
    {
        private static void InitLogService()
        {
            //线程安全的单件模式
            if (m_LogService == null)
            {
                lock (_lockobj) // 确保线程安全
                {
                    // The outer null test skips the lock once the instance exists, and this inner
                    // test stops two threads that both passed the outer test from each creating
                    // one.
                    if (m_LogService == null)
                    {
                        m_LogService = new Log2SE();
                    }
                }
            }
        }

        
        public static void Init(object paramters=null)
        {
            InitLogService();
            m_LogService.Init(paramters);
        }
        
        public static void UInit()
        {
            if (m_LogService != null)
            {
                m_LogService.UInit();
                m_LogService = null;
            }
        }
        
        public static void InitLogPath(string logpath)
        {
            InitLogService();
            m_LogService.InitLogPath(logpath);
        }
        
        public static void LogInfo(string logger,string loginfo)
        {
            InitLogService();
            m_LogService.LogInfo(logger, loginfo);
        }

        public static void LogDebug(string logger,string loginfo)
        {
            InitLogService();
            m_LogService.LogInfo(logger, loginfo);
        }

        public static void LogError(string logger,string loginfo)
        {
            InitLogService();
            m_LogService.LogError(logger, loginfo);
        }

        private static object _lockobj = new object();
        private static LogBase m_LogService = null;
    }
}
