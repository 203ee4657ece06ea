/*
 * Decides whether a textual registry path, or any key above it, is a registry symbolic link. The
 * root name is mapped to a predefined HKEY. HKCU paths are rewritten under HKEY_USERS using the
 * SID of the identity that is current while an ImpersonateHelper is alive. The subkey is then
 * shortened one level at a time, and each level is opened with REG_OPTION_OPEN_LINK and checked
 * for a SymbolicLinkValue of type REG_LINK. An unknown root, a path with no backslash, or any
 * exception gives false.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public class SymLinkKeyHelper
    {
        /// <summary>
        /// Short and full root names are both accepted; the dictionary uses the default
        /// case-sensitive comparer, so "hklm\..." finds no root and is reported as not a link.
        /// </summary>
        private static readonly Dictionary<string, HKEY> KeyMap = new Dictionary<string, HKEY>
        {
            {"HKCR", HKEY.HKEY_CLASSES_ROOT},
            {"HKEY_CLASSES_ROOT", HKEY.HKEY_CLASSES_ROOT},
            {"HKCU", HKEY.HKEY_CURRENT_USER},
            {"HKEY_CURRENT_USER", HKEY.HKEY_CURRENT_USER},
            {"HKLM", HKEY.HKEY_LOCAL_MACHINE},
            {"HKEY_LOCAL_MACHINE", HKEY.HKEY_LOCAL_MACHINE},
            {"HKUS", HKEY.HKEY_USERS},
            {"HKEY_USERS", HKEY.HKEY_USERS},
            {"HKCC", HKEY.HKEY_CURRENT_CONFIG},
            {"HKEY_CURRENT_CONFIG", HKEY.HKEY_CURRENT_CONFIG}
        };

        public static bool IsSymlinkRegistryKey(string registryKey)
        {
            try
            {
                var firstBackslash = registryKey.IndexOf('\\');
                // A bare root such as "HKLM" has no subkey to test, so it counts as not a link.
                if (firstBackslash < 0)
                {
                    return false;
                }

                var rootKey = registryKey.Substring(0, firstBackslash);

                if (!KeyMap.TryGetValue(rootKey, out var hKey))
                {
                    return false;
                }

                var subKey = registryKey.Substring(firstBackslash + 1);

                // The SID is read while the helper is alive; if no SID is available, the path
                // stays under HKEY_CURRENT_USER.
                if (hKey == HKEY.HKEY_CURRENT_USER)
                {
                    using (new ImpersonateHelper())
                    {
                        using var currentIdentity = WindowsIdentity.GetCurrent();
                        if (currentIdentity.User?.Value is { } userSid)
                        {
                            // Switch to HKEY_USERS to support tow sessions.
                            hKey = HKEY.HKEY_USERS;
                            // For example "HKCU\SOFTWARE\Evritra" with SID S becomes HKEY_USERS
                            // plus "S\SOFTWARE\Evritra".
                            subKey = userSid + @"\" + subKey;
                        }
                    }
                }

                var currentSubKey = subKey;

                // Checks go from deepest to shallowest: "A\B\C", then "A\B", then "A". For a
                // remapped HKCU path, the SID key itself is checked last.
                while (!string.IsNullOrEmpty(currentSubKey))
                {
                    if (IsSymlinkKey(hKey, currentSubKey))
                    {
                        return true;
                    }

                    var lastBackslash = currentSubKey.LastIndexOf('\\');
                    if (lastBackslash < 0)
                    {
                        break;
                    }

                    currentSubKey = currentSubKey.Substring(0, lastBackslash);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Opens the key itself rather than its link target, in the 64-bit view. The result is true
        /// only if the open succeeds and SymbolicLinkValue exists with type REG_LINK; a key that
        /// cannot be opened counts as not a link.
        /// </summary>
        private static bool IsSymlinkKey(HKEY hKey, string subKey)
        {
            const string SymbolicLinkValue = "SymbolicLinkValue";
            var ret = AdvApi32.RegOpenKeyEx(hKey, subKey, AdvApi32.RegOpenOptions.REG_OPTION_OPEN_LINK, AdvApi32.REGSAM.KEY_READ | AdvApi32.REGSAM.KEY_WOW64_64KEY, out var keyHandle);

            try
            {
                if (ret == 0)
                {
                    uint type = 0;
                    // The data pointer is null, so only the value's type and size are queried.
                    var valueResult = AdvApi32.RegQueryValueEx((HKEY)keyHandle, SymbolicLinkValue, IntPtr.Zero, out var keyType, IntPtr.Zero, ref type);

                    if (valueResult == 0 && keyType == REG_VALUE_TYPE.REG_LINK)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // The handle is disposed on every path, including when the open failed.
                keyHandle.Dispose();
            }

            return false;
        }
    }
}
