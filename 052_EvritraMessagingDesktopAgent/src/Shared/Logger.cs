using System;

namespace Evritra.Modern.Utilities.Services.Logging
{
    /// <summary>The desktop agent's log: hands on to the framework's log.</summary>
    public static class Logger
    {
        public enum LogSeverity
        {
            Info,
            Warning,
            Error,
        }

        public static void Log(LogSeverity severity, string message)
        {
            switch (severity)
            {
                case LogSeverity.Error:
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error(message);
                    break;
                case LogSeverity.Warning:
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn(message);
                    break;
                default:
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info(message);
                    break;
            }
        }

        public static void Log(Exception ex, string message) => Log(LogSeverity.Error, message + ": " + ex.Message);
    }
}
