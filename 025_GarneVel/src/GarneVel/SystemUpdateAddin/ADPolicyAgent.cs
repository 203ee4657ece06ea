using System;
using Microsoft.Win32;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The group-policy keys the addin watches (registry change events on them refresh the schedule), and the
    /// consumer policy's run-once switch as last read.
    /// </summary>
    public static class ADPolicyAgent
    {
        public const string strADPolicyRegistryKey = @"SOFTWARE\Policies\Evritra\Companion\SystemUpdate";

        public const string strCommercialADPolicyRegistryKey = @"SOFTWARE\Policies\Evritra\Commercial Vantage";

        static ADPolicyAgent()
        {
            UpdatePolicy();
        }

        /// <summary>True when the policy value RunOnceDisabled is "1", false for another value, null when unset.</summary>
        public static bool? RunOnceDisabled { get; private set; }

        /// <summary>Reads the policy again (after its key changed).</summary>
        public static void UpdatePolicy()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(strADPolicyRegistryKey))
                {
                    RunOnceDisabled = key?.GetValue("RunOnceDisabled")?.ToString().Equals("1");
                }
            }
            catch (Exception e)
            {
                Logger.Warn("ADPolicyAgent.UpdatePolicy: " + e.Message);
            }
        }
    }
}
