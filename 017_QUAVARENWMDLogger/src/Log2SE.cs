/*
 * Turns log calls into prefixed strings and raises them as events on the Log2SEHandler passed to
 * Init; with no handler set, or after UInit, messages are dropped. Errors are sent at level 3 and
 * info at level 2, so LogInfo("Common","x") raises level 2 with "[WMDLOG][INFO][Common]x". Path
 * setup and debug calls do nothing.
 */
namespace QUAVAREN.WMD.Logger
{
    /************************
     * Level Value
     */
    //ERROR
    //--------
    //INFO
    //--------
    //ALL

    /// <summary>
    /// 日志服务
    /// </summary>
    public class Log2SE : LogBase
    {
        Log2SEHandler m_Log2SEHandler;

        const int Level = 2;

        public override void Init(object paramters=null)
        {
            // A parameter of any other type, or null, leaves the current handler as it was.
            if (paramters is Log2SEHandler)
            {
                m_Log2SEHandler = paramters as Log2SEHandler;
            }
           
        }

        public override void UInit()
        {
            if (m_Log2SEHandler != null)
            {
                m_Log2SEHandler = null;
            }
        }

        private void LogString2SE(int level, string logstr)
        {
            if (m_Log2SEHandler != null)
            {
                m_Log2SEHandler.FireLogReceived(level, logstr);
            }
        }


        public override void InitLogPath(string logpath)
        {
            ;
        }
      
        public override void LogDebug(string logger, string loginfo)
        {
            ;
        }


        public override void LogError(string logger, string loginfo)
        {
            LogString2SE(3, "[WMDLOG][ERROR][" + logger + "]" + getString(loginfo));
        }

        public override void LogInfo(string logger, string loginfo)
        {
            LogString2SE(2, "[WMDLOG][INFO][" + logger + "]" +  getString(loginfo));
        }
    }
}
