/*
 * Writes exceptions to the error log under the Exception logger name; only ex.Message is recorded,
 * and the two-argument form writes the context text and the message as two separate entries.
 */
using System;

namespace QUAVAREN.WMD.Logger
{
    public class LogExcepion
    {
        public static void Log(Exception ex)
        {
            QUAVAREN.WMD.Logger.Log.LogError(Loggers.Exception, ex.Message);
        }

        public static void Log(string info, Exception ex)
        {
            QUAVAREN.WMD.Logger.Log.LogError(Loggers.Exception, info);
            QUAVAREN.WMD.Logger.Log.LogError(Loggers.Exception, ex.Message);
        }
    }
}
