/*
 * Logs every exception that reaches the current AppDomain without being caught. The handler is
 * installed the first time GetInstance is called. GetInstance uses double-checked locking, so the
 * UnhandledException subscription is added once even when several threads make the first call
 * together. Later calls return the same instance without locking. The class has no other behavior.
 */
using QUAVAREN.WMD.Logger;
using System;

namespace QUAVAREN.WMD.SRV.common
{
    public class ExceptionHandler
    {
        private static ExceptionHandler m_Instance;
        static object _instancelockobj = new object();

        private ExceptionHandler()
        {
        }

        public static ExceptionHandler GetInstance()
        {

            if (m_Instance != null)
            {
                return m_Instance;
            }

            lock (_instancelockobj)
            {
                if (m_Instance == null)
                {
                    m_Instance = new ExceptionHandler();
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                    return m_Instance;
                }
                else
                {
                    return m_Instance;
                }
            }

        }
        /// <summary>
        /// A null argument or null ExceptionObject is ignored. Otherwise the object is cast to
        /// Exception and passed to LogExcepion.Log.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e != null)
            {
                if (e.ExceptionObject != null)
                {
                    LogExcepion.Log((Exception)e.ExceptionObject);
                }
            }

        }
    }
}
