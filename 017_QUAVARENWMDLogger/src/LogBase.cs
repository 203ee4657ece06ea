/*
 * Abstract contract that the static Log front forwards to; subclasses supply setup, teardown and
 * per-level writes, and can override getString to reshape message text before output.
 */
namespace QUAVAREN.WMD.Logger
{
    public abstract class LogBase
    {
        protected const bool m_NotLog = false;

        public abstract void Init(object paramters=null);
        public abstract void UInit();
        public abstract void InitLogPath(string logpath);
        public abstract void LogInfo(string logger, string loginfo);
        public abstract void LogDebug(string logger, string loginfo);
        public abstract void LogError(string logger, string loginfo);
        protected virtual string getString(string loginfo)
        {
            return loginfo;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits plus a trailing space, so {0x0A, 0xFF} gives
        /// "0a ff "; an empty array gives an empty string.
        /// </summary>
        public virtual string GetHexString(byte[] bytes)
        {
            string hex = "";
            foreach (var b in bytes)
            {
                hex += b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture) + " ";
            }
            return hex;
        }
    }
}
