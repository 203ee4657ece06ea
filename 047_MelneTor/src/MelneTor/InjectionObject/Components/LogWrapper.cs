/*
 * Each method forwards the script's message to Logger.LogWebapp with a fixed severity, from Trace
 * up to Fatal. This gives COM callers one object for web-app logging, kept apart from the
 * Logger.Log calls the rest of the code makes.
 */
using MelneTor.Utils;
using System.Runtime.InteropServices;

namespace MelneTor.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LogWrapper
    {
        #region Trace
        public void Trace(string message)
        {
            // The level is fixed by which method the caller picks, so callers pass only the text.
            Logger.LogWebapp(Logger.Level.Trace, message);
        }

        
        public void Debug(string message)
        {
            Logger.LogWebapp(Logger.Level.Debug, message);
        }

        public void Info(string message)
        {
            Logger.LogWebapp(Logger.Level.Info, message);
        }

        public void Warn(string message)
        {
            Logger.LogWebapp(Logger.Level.Warn, message);
        }

        public void Error(string message)
        {
            Logger.LogWebapp(Logger.Level.Error, message);
        }

        public void Fatal(string message)
        {
            Logger.LogWebapp(Logger.Level.Fatal, message);
        }
        #endregion


    }
}
