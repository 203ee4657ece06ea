using Microsoft.Win32;
using System;

namespace CommonFunc
{
    /// <summary>
    /// Helper class to read registry policy settings to determine if features are allowed to run or not.
    /// </summary>
    public static class RegistryPolicyHelper
    {
        /// <summary>
        /// Returns true if the Quick Clean feature is allowed by the "page.cleanYourDevice" policy.
        /// </summary>
        public static bool IsQuickCleanAllowedByPolicy()
        {
            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process, so WOW6432Node
                // redirection cannot hide a policy written to the native key.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Policies\Evritra\Commercial Vantage"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("page.cleanYourDevice");
                        // The value is parsed from its string form, so a DWORD 1 and a string "1"
                        // both block; " 1" or "true" do not.
                        if (value != null && int.TryParse(value.ToString(), out int policyValue))
                        {
                            if (policyValue == 1)
                                return false;
                            // Any other value defaults to allowed
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If any error occurs, default to allowed
                return true;
            }
            // A missing key or value also lands here, so absence means allowed.
            return true;
        }
    }
}
