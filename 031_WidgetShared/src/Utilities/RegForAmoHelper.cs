/*
 * Writes or removes the widget host executable path in a current-user registry key, under a value
 * named after the host. Both operations log their outcome and swallow any exception.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace WidgetShared.Utilities
{
    public class RegForAmoHelper
    {
        /// <summary>
        /// Set from PathUtil when the class is first used, so the value name matches the host
        /// folder and executable name.
        /// </summary>
        private static readonly string _hostName = PathUtil.GetHostName();
        private static readonly string _regPath = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\AlraNix";

        public static void RecordHostPathInReg()
        {
            try
            {
                string path = PathUtil.GetWidgetHostExePath();
                var reghelper = new RegistryHelper();
                // The write result is only logged and is not returned to the caller.
                var ret = reghelper.WriteValue(_regPath, _hostName, path, true);
                LogUtil.Logger.Info($"Write host path: {ret}, regLocation: {_regPath}, host path: {path}");
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error("Exception while RecordHostPathInReg. ErrMsg: " + ex.Message);
            }
        }

        public static void DeleteHostPathInReg()
        {
            try
            {
                string path = PathUtil.GetWidgetHostExePath();
                var reghelper = new RegistryHelper();
                // The path is computed only for the log line, since deletion needs just the key
                // and the value name.
                reghelper.DeleteValue(_regPath, _hostName, true);
                LogUtil.Logger.Info($"delete host path, regLocation: {_regPath}, host path: {path}");
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error("Exception while DeleteHostPathInReg. ErrMsg: " + ex.Message);
            }
        }
    }
}
