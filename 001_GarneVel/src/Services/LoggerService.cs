/*
 * Adapts the shell's ILoggerService onto the static LogUtil.Logger. Each level method forwards its
 * message unchanged.
 */
using AopAttribute = ElbeVo.Interfaces.AopUtils.AopAttribute;
using ILoggerService = ElbeVo.Interfaces.Interfaces.ShellInterfaces.ILoggerService;

namespace GarneVel.Services
{
    [AopAttribute(false, false, true, true)]
    public class LoggerService : ILoggerService
    {
        public void Setup(string name)
        {
        }

        public void Debug(string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Debug(message);
        }

        public void Error(string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Error(message);
        }

        public void Info(string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info(message);
        }

        /// <summary>
        /// Trace has no level of its own here. It writes at Info, so trace messages cannot be told
        /// apart from Info entries in the log.
        /// </summary>
        public void Trace(string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info(message);
        }

        public void Warn(string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Warn(message);
        }
    }
}
