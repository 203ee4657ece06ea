using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>vantageAPI.Logger: the web UI writes into the app's log, each method fixing the level.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class LogWrapper
    {
        public void Trace(string message) => LogUtil.Logger.Trace("[WebUI] " + message);
        public void Debug(string message) => LogUtil.Logger.Debug("[WebUI] " + message);
        public void Info(string message) => LogUtil.Logger.Info("[WebUI] " + message);
        public void Warn(string message) => LogUtil.Logger.Warn("[WebUI] " + message);
        public void Error(string message) => LogUtil.Logger.Error("[WebUI] " + message);
        public void Fatal(string message) => LogUtil.Logger.Fatal("[WebUI] " + message);
    }
}
