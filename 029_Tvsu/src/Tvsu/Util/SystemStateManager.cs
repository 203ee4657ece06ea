using System;
using Tvsu.Engine;

namespace Tvsu.Util
{
    /// <summary>Facts about the machine's state between update runs.</summary>
    public static class SystemStateManager
    {
        /// <summary>Whether the machine started after the last install run (its install time is before the boot).</summary>
        public static bool IsSystemRestarted()
        {
            DateTime installTime;
            if (!DateTime.TryParse(UpateTaskListDataBase.Instance.GetInstallTime(), out installTime))
            {
                return false;
            }
            DateTime bootTime = DateTime.Now - TimeSpan.FromMilliseconds(System.Environment.TickCount & int.MaxValue);
            return installTime < bootTime;
        }
    }
}
