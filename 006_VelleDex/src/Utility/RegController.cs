/*
 * Reads and writes registry values in the current user's hive by building a key path from a root,
 * the user's SID and a subkey, then passing it to RegistryHelper. The Sys helpers supply
 * HKEY_USERS and the SID from GetUserSID. When no SID is available, the path falls back to
 * HKEY_CURRENT_USER.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using System.Security.Principal;

namespace VelleDex.Utility
{
    public class RegController
    {
        public static readonly string UsersRootPath = "HKEY_USERS";

        public static string GetUserSID()
        {
            // The SID is read while an ImpersonateHelper is in scope, and the helper is disposed
            // as soon as the value is returned.
            using (ImpersonateHelper impersonateHeper = new ImpersonateHelper())
            {
                try
                {
                    return WindowsIdentity.GetCurrent().User?.ToString();
                }
                catch (System.NotImplementedException)
                {
                    // Mono has no SIDs: the user's hive is then HKEY_CURRENT_USER (see UserKeyPath).
                    return null;
                }
            }
            
        }

        public static string GetRegValue(string rootPath, string sid, string subKeyPath, string regName)
        {
            RegistryHelper regHelper = new RegistryHelper();
            string keyPath = UserKeyPath(rootPath, sid, subKeyPath);
            // A missing value is logged as an error and reported as the literal text "regValue is
            // null", never as null, so callers must test for that string.
            string regValue = regHelper.QueryValue(keyPath, regName, false);
            if (null != regValue)
            {
                LogUtil.Logger.Trace("RegController::GetRegValue keyPath = " + keyPath +  ", regValue = " + regValue);
                return regValue;
            }
            else
            {
                LogUtil.Logger.Error("RegController::GetRegValue keyPath = " + keyPath + ", regValue = " + "null" );
            }
            return "regValue is null";
           
        }
        public static bool SetRegValue(string rootPath, string sid, string subKeyPath, string regName, object regvalue, RegistryValueType type)
        {
            RegistryHelper regHelper = new RegistryHelper();
            string keyPath = UserKeyPath(rootPath, sid, subKeyPath);
            // Success is whatever WriteValue reports; a failed write is logged and returns false.
            bool ret = regHelper.WriteValue(keyPath, regName, regvalue,true, type);
            if (ret)
            {
                LogUtil.Logger.Trace($"RegController::SetRegValue keyPath = {keyPath}, regValue = {regvalue}");
                return true;
            }
            else
            {
                LogUtil.Logger.Error("RegController::SetRegValue keyPath = " + keyPath + ", regValue = " + "null");
                return false;
            }
           
        }

        /// <summary>
        /// "root\\sid\\subKeyPath"; without a SID (Mono) the current user's own hive, which HKEY_USERS\\sid names on Windows.
        /// </summary>
        private static string UserKeyPath(string rootPath, string sid, string subKeyPath)
        {
            // Example: root HKEY_USERS, sid null and subKeyPath "Software\\X" give
            // "HKEY_CURRENT_USER\\Software\\X"; with sid "<sid>" the result is
            // "HKEY_USERS\\<sid>\\Software\\X".
            return sid == null && rootPath == UsersRootPath ? "HKEY_CURRENT_USER\\" + subKeyPath : rootPath + "\\" + sid + "\\" + subKeyPath;
        }

        public static string GetRegValueInSys(string subKeyPath, string regName)
        {
            // GetUserSID runs on every call, so each read and write repeats the impersonated SID
            // lookup.
            return GetRegValue(UsersRootPath, RegController.GetUserSID(), subKeyPath, regName);
        }

        public static bool SetRegStringInSys(string subKeyPath, string regName, string regValue)
        {
            return SetRegValue(UsersRootPath, RegController.GetUserSID(), subKeyPath, regName, regValue, RegistryValueType.REG_SZ);
        }
    }
}
