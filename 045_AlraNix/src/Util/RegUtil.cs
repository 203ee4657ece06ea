/*
 * Reads and edits the current user's Run registry values and the matching Explorer StartupApproved
 * values, and combines them to decide whether the ElbeVo entry starts at logon.
 * IsBaiyingAutoStartUp is the only method here that calls the others. It needs the stored Run path
 * to point at an existing file and the Run value to exist, and when an approval value is present,
 * that value must read as enabled. The read methods catch exceptions and return false, while the
 * add and delete methods have no try/catch, so their registry errors reach the caller.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace AlraNix.Util
{
    internal class RegUtil
    {
        /// <summary>
        /// Full hive path passed to RegistryHelper.QueryValue; the other methods open the same Run
        /// key by a relative path under Registry.CurrentUser.
        /// </summary>
        private const string BaiyingAutoStartRegistry = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        private const string BaiyingAutoStartKey = "ElbeVo";

        public static bool IsStartupItemExist(string strHostName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(strHostName))
                {
                    return false;
                }

                string subKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(subKey, false))
                {
                    // Only the presence of the value counts; its data, even an empty string, is
                    // not inspected. A missing Run key also yields false.
                    return regKey?.GetValue(strHostName) != null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while IsStartupItemExist(" + strHostName + "). ErrMsg: " + ex.Message);
            }

            return false;
        }

        public static bool AddStartupItem(string strHostName, string strExePath)
        {
            LogUtil.Logger.Info("[AddStartupItem] Add register begin.");
            if (string.IsNullOrWhiteSpace(strHostName) || string.IsNullOrWhiteSpace(strExePath))
            {
                LogUtil.Logger.Error("[AddStartupItem] Add Register param is empty.");
                return false;
            }

            var subKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Opened writable. A missing Run key returns false instead of being created, and
            // SetValue overwrites any existing value of the same name.
            var rkEMService = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
            if (rkEMService == null)
            {
                LogUtil.Logger.Error("[AddStartupItem] Add Register Open reg sub key is null.");
                return false;
            }

            rkEMService.SetValue(strHostName, strExePath);
            rkEMService.Close();
            return true;
        }

        public static bool DelStartupItem(string strHostName)
        {
            LogUtil.Logger.Info("[DelStartupItem] Del register begin.");
            if (string.IsNullOrWhiteSpace(strHostName))
            {
                LogUtil.Logger.Error("Del Register param is empty.");
                return false;
            }


            var subKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            var rkEMService = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
            if (rkEMService == null)
            {
                LogUtil.Logger.Error("[DelStartupItem] Del Register Open reg sub key is null.");
                return false;
            }


            // throwOnMissingValue is false, so deleting a name that is not there still returns
            // true.
            rkEMService.DeleteValue(strHostName, false);
            rkEMService.Close();
            return true;
        }

        public static bool IsStartupApprovedKeyExist(string startupName)
        {
            try
            {
                var subKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
                using (RegistryKey rkEMService = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (rkEMService is null)
                    {
                        return false;
                    }

                    // Only a binary value counts as present; a string or DWORD under the same name
                    // reads as absent.
                    if (!(rkEMService.GetValue(startupName) is byte[]))
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("IsAppApprovedKeyExist error: " + ex.Message);
                return false;
            }
        }

        public static bool CheckIfStartupApprovedEnabled(string startupName)
        {
            try
            {
                var subKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
                using (RegistryKey rkEMService = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (rkEMService is null)
                    {
                        return false;
                    }

                    byte[] value = rkEMService.GetValue(startupName) as byte[];
                    // The checks below need at least four bytes; shorter or non-binary data counts
                    // as not enabled.
                    if (value == null || value.Length < 4)
                    {
                        return false;
                    }

                    // A first byte of 0 or 2 followed by three zero bytes counts as enabled, so
                    // {02,00,00,00,...} returns true; bytes after the fourth are ignored.
                    if ((value[0] == 2 || value[0] == 0) && value[1] == 0 && value[2] == 0 && value[3] == 0)
                    {
                        return true;
                    }

                    // A first byte of 1 or 3 followed by three zeros returns false. Any other
                    // pattern, such as {06,00,00,00}, falls through to the same false at the end.
                    if ((value[0] == 3 || value[0] == 1) && value[1] == 0 && value[2] == 0 && value[3] == 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CheckBaiyingStartupState error: " + ex.Message);
            }

            return false;
        }

        public static bool IsBaiyingAutoStartUp()
        {
            try
            {
                var startupPath = new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(BaiyingAutoStartRegistry, BaiyingAutoStartKey, true);
                LogUtil.Logger.Info("IsBaiyingAutoStartUp(): Baiying exe path from registry is " + startupPath + ".");

                // Surrounding double quotes are stripped from the stored path before the existence
                // check, so a quoted path is tested without its quotes. A missing or blank path
                // returns false at once.
                var startupFileExist =  !string.IsNullOrWhiteSpace(startupPath) && System.IO.File.Exists(startupPath.Trim('"'));
                LogUtil.Logger.Info($"IsBaiyingAutoStartUp(): baiying file path is exist = {startupFileExist}.");

                if (!startupFileExist)
                {
                    return false;
                }

                var isStartupItemExist = IsStartupItemExist(BaiyingAutoStartKey);
                var isStartupApprovedKeyExist = IsStartupApprovedKeyExist(BaiyingAutoStartKey);
                // When no approval value exists at all, the entry is treated as enabled, and the
                // outcome rests on the Run value alone.
                var checkAppStartupState = isStartupApprovedKeyExist ? RegUtil.CheckIfStartupApprovedEnabled(BaiyingAutoStartKey) : true;
                // For example, a present Run value with approval bytes {03,00,00,00} gives true &&
                // false, which is false; the same Run value with no approval value gives true.
                var isAutoStartUp = isStartupItemExist && checkAppStartupState;

                LogUtil.Logger.Info($"IsBaiyingAutoStartUp():  Baiying auto start status is {isAutoStartUp}, " +
                    $"isStartupItemExist={isStartupItemExist}, isStartupApprovedKeyExist={isStartupApprovedKeyExist}, checkAppStartupState={checkAppStartupState}");
                return isAutoStartUp;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"IsBaiyingAutoStartUp(): Exception while get baiying auto start status, ErrMsg: " + ex.Message);
            }

            return false;
        }

    }
}
