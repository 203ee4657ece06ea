using Evritra.VantageService.Utilities.LogUtil;

namespace ThinkKeyboardAddin
{
    /// <summary>
    /// The addin's log entry point; lines go to the framework log.
    /// </summary>
    public class LogHelper
    {
        public enum LOGLEVEL
        {
            INFO,
            WARN,
            ERROR,
        }

        public static LogHelper Instance { get; } = new LogHelper();

        public void LogMessage(LOGLEVEL level, string message)
        {
            switch (level)
            {
                case LOGLEVEL.ERROR:
                    Logger.Error(message);
                    break;
                case LOGLEVEL.WARN:
                    Logger.Warn(message);
                    break;
                default:
                    Logger.Info(message);
                    break;
            }
        }
    }
}
