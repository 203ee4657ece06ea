namespace Vantage.Utilities.LogUtil
{
    /// <summary>
    /// The framework's logger (Evritra.VantageService.Utilities.LogUtil) under the namespace the main window names it by.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string message) => Evritra.VantageService.Utilities.LogUtil.Logger.Trace(message);

        public static void Info(string message) => Evritra.VantageService.Utilities.LogUtil.Logger.Info(message);

        public static void Warn(string message) => Evritra.VantageService.Utilities.LogUtil.Logger.Warn(message);

        public static void Error(string message) => Evritra.VantageService.Utilities.LogUtil.Logger.Error(message);
    }
}
