using System;
using System.Diagnostics;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Facts about the running process.
    /// </summary>
    public static class SystemInfoUtil
    {
        /// <summary>
        /// The terminal-services session of this process (0 for a service; 0 where the runtime can't tell).
        /// </summary>
        public static uint GetCurrentProcessSessionID()
        {
            try
            {
                return (uint)Process.GetCurrentProcess().SessionId;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
