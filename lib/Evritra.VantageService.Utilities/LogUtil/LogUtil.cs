namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// The log as <c>LogUtil.Logger</c> and <c>LogUtil.LogUtil.Logger</c> where this namespace is imported and LogUtil is
    /// not an alias (001, 011, 013). Both names are inherited: a class can't declare a member of its own name.
    /// </summary>
    public class LogUtil : LogUtilNames
    {
    }

    public abstract class LogUtilNames
    {
        public class LogUtil : LogUtilNames
        {
        }

        public class Logger : global::Evritra.VantageService.Utilities.LogUtil.Logger
        {
        }
    }
}
